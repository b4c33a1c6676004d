/*
 * Declares the media-extras capability as public fields: six has-flags that default to false and
 * seven command delegates taking a SOLNOTECCommandFunction. A host finds it by the mediaMenuButton
 * name in its attribute, as the example host does through reflection.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// Media extras capability: guide, subtitles, audio track and the colour buttons.
    /// </summary>
    [SOLNOTECApi("mediaMenuButton")]
    public class SOLNOTECMediaMenuButton
    {
        public bool hasLetterButtonA;
        public bool hasLetterButtonB;
        public bool hasLetterButtonC;
        public bool hasLetterButtonD;
        public bool hasOnDemand;
        public bool hasVideo;

        /// <summary>
        /// Each delegate stays null until assigned; the example host's type test fails on null and
        /// reports an unknown command instead of invoking it.
        /// </summary>
        public Action<SOLNOTECCommandFunction> onGuide;
        public Action<SOLNOTECCommandFunction> onSubtitle;
        public Action<SOLNOTECCommandFunction> onAudio;
        public Action<SOLNOTECCommandFunction> onColorButtonRed;
        public Action<SOLNOTECCommandFunction> onColorButtonGreen;
        public Action<SOLNOTECCommandFunction> onColorButtonYellow;
        public Action<SOLNOTECCommandFunction> onColorButtonBlue;
    }
}
