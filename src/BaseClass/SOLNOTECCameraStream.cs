namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A class for Camera Streams
    /// </summary>
    public class SOLNOTECCameraStream
    {
        /// <summary>
        /// Unique identifier for the stream
        /// </summary>
        public string id { get; set; } = string.Empty;

        /// <summary>
        /// User-friendly name for the stream
        /// </summary>
        public string name { get; set; } = string.Empty;

        /// <summary>
        /// RTSP/HTTP URL for the stream
        /// </summary>
        public string url { get; set; } = string.Empty;

        /// <summary>
        /// Stream protocol (e.g., RTSP, HTTP)
        /// </summary>
        public string protocol { get; set; } = "RTSP";

        /// <summary>
        /// Video encoding format (e.g., H.264, H.265)
        /// </summary>
        public string videoEncoding { get; set; } = "H.264";

        /// <summary>
        /// Audio encoding format (e.g., AAC, G.711)
        /// </summary>
        public string audioEncoding { get; set; } = string.Empty;

        /// <summary>
        /// Stream resolution width in pixels
        /// </summary>
        public double width { get; set; }

        /// <summary>
        /// Stream resolution height in pixels
        /// </summary>
        public double height { get; set; }

        /// <summary>
        /// Stream frame rate in frames per second
        /// </summary>
        public double frameRate { get; set; }

        /// <summary>
        /// Stream bitrate in kbps
        /// </summary>
        public double bitrate { get; set; }

        /// <summary>
        /// Whether this stream is currently available
        /// </summary>
        public bool isActive { get; set; } = true;

        /// <summary>
        /// Whether this stream has audio
        /// </summary>
        public bool hasAudio => !string.IsNullOrEmpty(this.audioEncoding);

        /// <summary>
        /// Formats the CameraStream as a string representation
        /// </summary>
        public override string ToString()
        {
            // Formats with the current culture, so a width of 1920.5 prints as "1920,5" where the
            // decimal separator is a comma. Null id, name or url values print as empty text rather
            // than throwing. Only the fields listed in the format string appear; any added
            // property needs its own placeholder and argument, numbered in order.
            return string.Format(
                "CameraStream - ID: {0} , name: {1} , url: {2} , protocol: {3} , videoEncoding: {4} , audioEncoding: {5} , width: {6} , height: {7} , frameRate: {8} ",
                this.id,
                this.name,
                this.url,
                this.protocol,
                this.videoEncoding,
                this.audioEncoding,
                this.width,
                this.height,
                this.frameRate);
        }
    }
}
