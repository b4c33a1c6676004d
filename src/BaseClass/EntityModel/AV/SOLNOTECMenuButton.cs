/*
 * Declares the menu-navigation capability as public fields: five has-flags for the optional
 * buttons and thirteen command delegates, each taking a SOLNOTECCommandFunction. A host finds it
 * by the menuButton attribute name; the example host's menuButton.onUp command reaches onUp this
 * way.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// Menu navigation capability: which optional buttons exist, and the button commands.
    /// </summary>
    [SOLNOTECApi("menuButton")]
    public class SOLNOTECMenuButton
    {
        public bool hasClear;
        public bool hasExit;
        public bool hasOptions;
        public bool hasPopupMenu;
        public bool hasTopMenu;

        /// <summary>
        /// Delegates are null until assigned, and the class never checks them, so any caller must
        /// handle an unassigned button.
        /// </summary>
        public Action<SOLNOTECCommandFunction> onUp;
        public Action<SOLNOTECCommandFunction> onDown;
        public Action<SOLNOTECCommandFunction> onLeft;
        public Action<SOLNOTECCommandFunction> onRight;
        public Action<SOLNOTECCommandFunction> onSelect;
        public Action<SOLNOTECCommandFunction> onBack;
        public Action<SOLNOTECCommandFunction> onHome;
        public Action<SOLNOTECCommandFunction> onMenu;
        public Action<SOLNOTECCommandFunction> onInfo;
        public Action<SOLNOTECCommandFunction> onSettings;
        public Action<SOLNOTECCommandFunction> onSearch;
        public Action<SOLNOTECCommandFunction> onPageUp;
        public Action<SOLNOTECCommandFunction> onPageDown;
    }
}
