namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Provides a light: intensity, color (hue/saturation) and color temperature
    /// </summary>
    public class SOLNOTECLightDevice : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Determines if the light can be dimmed
        /// </summary>
        public bool isDimmable { get; set; } = true;

        /// <summary>
        /// Determines if the light has color (hue/saturation)
        /// </summary>
        public bool isColor { get; set; } = false;

        /// <summary>
        /// Determines if the light has color temperature
        /// </summary>
        public bool isCCT { get; set; } = false;

        /// <summary>
        /// Gets the light category from isDimmable, isColor and isCCT
        /// </summary>
        public SOLNOTECLightCat LightCategory
        {
            get
            {
                // Color takes precedence over CCT. isDimmable is ignored for color or CCT lights,
                // so a CCT light reports dimmableTunable even when isDimmable is false.
                if (isColor) return isCCT ? SOLNOTECLightCat.colorHSVTunable : SOLNOTECLightCat.colorHSV;
                if (isCCT) return SOLNOTECLightCat.dimmableTunable;
                // isDimmable matters only when the light has neither color nor CCT.
                return isDimmable ? SOLNOTECLightCat.dimmable : SOLNOTECLightCat.switched;
            }
        }

        /// <summary>
        /// Gets or sets the mode a color and color temperature light is in
        /// </summary>
        public SOLNOTECLightMode Mode { get; set; } = SOLNOTECLightMode.hsv;

        /// <summary>
        /// Gets or sets the intensity (0 .. 1)
        /// </summary>
        public double I { get; set; } = 0;

        /// <summary>
        /// Gets or sets the hue (0 .. 1)
        /// </summary>
        public double H { get; set; } = 0;

        /// <summary>
        /// Gets or sets the saturation (0 .. 1)
        /// </summary>
        public double S { get; set; } = 0;

        /// <summary>
        /// Gets or sets the color temperature in kelvin
        /// </summary>
        public int T { get; set; } = 0;

        /// <summary>
        /// Gets or sets the transition time in milliseconds for the next set
        /// </summary>
        public long TT { get; set; } = 0;

        /// <summary>
        /// Gets or sets the device intensity scale
        /// </summary>
        public SOLNOTECScale IScale { get; set; } = new SOLNOTECScale() { deviceMin = 0, deviceMax = 100 };

        /// <summary>
        /// Gets or sets the device hue scale
        /// </summary>
        public SOLNOTECScale HScale { get; set; } = new SOLNOTECScale() { deviceMin = 0, deviceMax = 360 };

        /// <summary>
        /// Gets or sets the device saturation scale
        /// </summary>
        public SOLNOTECScale SScale { get; set; } = new SOLNOTECScale() { deviceMin = 0, deviceMax = 100 };

        /// <summary>
        /// Gets or sets the color temperature range in kelvin
        /// </summary>
        public SOLNOTECRange cct { get; set; } = new SOLNOTECRange();

        /// <summary>
        /// Determines if the light has warm dim
        /// </summary>
        public bool hasWarmDim { get; set; } = false;

        /// <summary>
        /// Gets or sets whether warm dim is on
        /// </summary>
        public bool warmDim { get; set; } = false;

        /// <summary>
        /// Determines if the light ramps its intensity itself (up/down/stop)
        /// </summary>
        public bool hasIntRamp { get; set; } = false;

        /// <summary>
        /// Determines if the light ramps its color temperature itself (up/down/stop)
        /// </summary>
        public bool hasCCTRamp { get; set; } = false;

        /// <summary>
        /// The defaults give category dimmable and Mode hsv. I, H and S are kept as 0 to 1. IScale,
        /// HScale and SScale start with device ranges 0 to 100, 0 to 360 and 0 to 100.
        /// </summary>
        public SOLNOTECLightDevice()
        {

        }

        /// <summary>
        /// Set the intensity I over TT
        /// </summary>
        public virtual void setI()
        {
        }

        /// <summary>
        /// Set the hue H over TT
        /// </summary>
        public virtual void setH()
        {
        }

        /// <summary>
        /// Set the saturation S over TT
        /// </summary>
        public virtual void setS()
        {
        }

        /// <summary>
        /// Set the color temperature T over TT
        /// </summary>
        public virtual void setT()
        {
        }

        /// <summary>
        /// Set hue H, saturation S and intensity I over TT
        /// </summary>
        public virtual void setHSV()
        {
        }

        /// <summary>
        /// Set hue, saturation and intensity over a transition time
        /// </summary>
        public void setHSV(double h, double s, double i, long tt)
        {
            // The fields are assigned before the virtual setHSV is called, so an override reads
            // the new values. TT keeps this value afterwards, so later set calls reuse the same
            // transition unless it is changed.
            H = h;
            S = s;
            I = i;
            TT = tt;
            setHSV();
        }

        /// <summary>
        /// Set color temperature T and intensity I over TT
        /// </summary>
        public virtual void setTV()
        {
        }

        /// <summary>
        /// Set color temperature and intensity over a transition time
        /// </summary>
        public void setTV(int t, double i, long tt)
        {
            // Assigned before the virtual setTV so the override sees them. H and S are left
            // unchanged.
            T = t;
            I = i;
            TT = tt;
            setTV();
        }

        /// <summary>
        /// Set warm dim
        /// </summary>
        /// <param name="on">Flag indicating whether warm dim is on</param>
        public virtual void setWarmDim(bool on)
        {
        }

        /// <summary>
        /// Start raising the intensity
        /// </summary>
        public virtual void setIntUp()
        {
        }

        /// <summary>
        /// Start lowering the intensity
        /// </summary>
        public virtual void setIntDown()
        {
        }

        /// <summary>
        /// Stop raising or lowering the intensity
        /// </summary>
        public virtual void setIntStop()
        {
        }

        /// <summary>
        /// Start raising the color temperature
        /// </summary>
        public virtual void setCCTUp()
        {
        }

        /// <summary>
        /// Start lowering the color temperature
        /// </summary>
        public virtual void setCCTDown()
        {
        }

        /// <summary>
        /// Stop raising or lowering the color temperature
        /// </summary>
        public virtual void setCCTStop()
        {
        }
    }
}
