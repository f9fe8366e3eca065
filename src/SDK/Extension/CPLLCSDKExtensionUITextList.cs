using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// a list of text lines, one <see cref="CPLLCSDKExtensionUIStatusButton"/> per line.
    /// </summary>
    public class CPLLCSDKExtensionUITextList
    : CPLLCSDKExtensionUIListStatusButton
    {
        /// <summary>
        /// initialize the instance.
        /// </summary>
        public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string type, int id, int maximum = cMaximum, bool hasAction = false, bool hasStatusIcon = false)
        : base(owner, type, id, maximum, hasAction, hasStatusIcon)
        {
        }
        /// <summary>
        /// show the lines, as many as the list holds.
        /// </summary>
        public void setLines(IList<string> lines)
        {
            this.onConsole?.Invoke($"{this.Id}.{this.Key}.setLines {lines?.Count}");
            // A null list passes 0 to setCount. The loop runs to this.Count as set here, not to
            // lines.Count, so only that many lines are read.
            this.setCount(lines?.Count ?? 0);
            for (var i = 0; i < this.Count; i++)
            {
                // Each line goes into the item's first text. The two other texts are always
                // cleared to empty.
                this.setItem(i, lines[i], string.Empty, string.Empty);
            }
        }
    }
}
