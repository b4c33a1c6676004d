/*
 * Carries transport state and commands as plain public fields: two state values, a set of
 * has-flags that are all false by default, and ten command delegates. No member holds logic;
 * whoever builds the capability sets the flags and delegates. A host reads them by name, and the
 * example host locates the class through its mediaPlayback attribute.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// Transport capability: status, content info, which optional parts exist, and the transport commands.
    /// </summary>
    [SOLNOTECApi("mediaPlayback")]
    public class SOLNOTECMediaPlayback
    {
        /// <summary>
        /// Both values start as their type's default, and assigning them does not set hasStatus or
        /// hasContentInfo; those flags are written separately.
        /// </summary>
        public SOLNOTECMediaPlaybackPlaybackStatus status;
        public SOLNOTECMediaPlaybackContentInfo contentInfo;

        public bool hasStatus;
        public bool hasContentInfo;
        public bool hasChapterPosition;
        public bool hasPosition;
        public bool hasRepeatMode;
        public bool hasShuffleMode;
        public bool hasEject;
        public bool hasFavorite;
        public bool hasFirst;
        public bool hasLast;
        public bool hasLive;
        public bool hasNextDisc;
        public bool hasPreviousDisc;
        public bool hasRecord;
        public bool hasRepeat;
        public bool hasReplay;
        public bool hasSelectItem;
        public bool hasSetRepeatMode;
        public bool hasSetShuffleMode;
        public bool hasShuffle;
        public bool hasSpeedSlow;
        public bool hasUserFeedbackNegative;
        public bool hasUserFeedbackPositive;

        /// <summary>
        /// Unassigned delegates stay null; the example host treats a null handler as an unknown
        /// command and does not call it.
        /// </summary>
        public Action<SOLNOTECCommandFunction> onPlay;
        public Action<SOLNOTECCommandFunction> onPause;
        public Action<SOLNOTECCommandFunction> onTogglePlayPause;
        public Action<SOLNOTECCommandFunction> onStop;
        public Action<SOLNOTECCommandFunction> onNext;
        public Action<SOLNOTECCommandFunction> onPrevious;
        public Action<SOLNOTECCommandFunction> onForwardSkip;
        public Action<SOLNOTECCommandFunction> onReverseSkip;
        public Action<SOLNOTECCommandFunction> onForwardScan;
        public Action<SOLNOTECCommandFunction> onReverseScan;
    }
}
