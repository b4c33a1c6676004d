/*
 * Presents an Android TV as a video-server device whose capabilities are wired to Android key
 * codes sent through the SOLNOTECAndroidTV object given to the constructor. The constructor sets
 * identity and power handlers, then runs five setup methods, each filling or replacing one
 * capability object and attaching handlers that pulse a key through sendKeyNoWait. The
 * SOLNOTECAndroidTV side feeds state back through the internal setters; setDevicePower and
 * setPlaybackAppName raise its onUpdate callback only when the value changes. appName turns a
 * package name into a display title, using a fixed table with a fallback.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Exposes the Android TV device (its player entity and its commands).
    /// </summary>
    public class AndroidTVPlayer : SOLNOTECVideoServerDevice
    {
        /// <summary>
        /// Target of every key press and owner of the onUpdate callback raised by the setters; it
        /// is stored as given, with no null check.
        /// </summary>
        private readonly SOLNOTECAndroidTV _tv;

        /// <summary>
        /// The common name of the media output port.
        /// </summary>
        public const string cOutput = "output";

        /// <summary>
        /// The common name of the media input port.
        /// </summary>
        public const string cSource = "source";

        // Android key codes sent to the TV by SOLNOTECAndroidTV.key().

        /// <summary>Android key code KEYCODE_HOME.</summary>
        public const int cHome = 3;

        /// <summary>Android key code KEYCODE_BACK.</summary>
        public const int cBack = 4;

        /// <summary>Android key code KEYCODE_DPAD_UP.</summary>
        public const int cUp = 19;

        /// <summary>Android key code KEYCODE_DPAD_DOWN.</summary>
        public const int cDown = 20;

        /// <summary>Android key code KEYCODE_DPAD_LEFT.</summary>
        public const int cLeft = 21;

        /// <summary>Android key code KEYCODE_DPAD_RIGHT.</summary>
        public const int cRight = 22;

        /// <summary>Android key code KEYCODE_DPAD_CENTER.</summary>
        public const int cCenter = 23;

        /// <summary>Android key code KEYCODE_POWER.</summary>
        public const int cPower = 26;

        /// <summary>Android key code KEYCODE_MENU.</summary>
        public const int cMenu = 82;

        /// <summary>Android key code KEYCODE_SEARCH.</summary>
        public const int cSearch = 84;

        /// <summary>Android key code KEYCODE_MEDIA_PLAY_PAUSE.</summary>
        public const int cPlayPause = 85;

        /// <summary>Android key code KEYCODE_MEDIA_STOP.</summary>
        public const int cStop = 86;

        /// <summary>Android key code KEYCODE_MEDIA_NEXT.</summary>
        public const int cNext = 87;

        /// <summary>Android key code KEYCODE_MEDIA_PREVIOUS.</summary>
        public const int cPrevious = 88;

        /// <summary>Android key code KEYCODE_MEDIA_REWIND.</summary>
        public const int cRewind = 89;

        /// <summary>Android key code KEYCODE_MEDIA_FAST_FORWARD.</summary>
        public const int cForward = 90;

        /// <summary>Android key code KEYCODE_PAGE_UP.</summary>
        public const int cPageUp = 92;

        /// <summary>Android key code KEYCODE_PAGE_DOWN.</summary>
        public const int cPageDown = 93;

        /// <summary>Android key code KEYCODE_MEDIA_PLAY.</summary>
        public const int cPlay = 126;

        /// <summary>Android key code KEYCODE_MEDIA_PAUSE.</summary>
        public const int cPause = 127;

        /// <summary>Android key code KEYCODE_INFO.</summary>
        public const int cInfo = 165;

        /// <summary>Android key code KEYCODE_CHANNEL_UP.</summary>
        public const int cChannelUp = 166;

        /// <summary>Android key code KEYCODE_CHANNEL_DOWN.</summary>
        public const int cChannelDn = 167;

        /// <summary>Android key code KEYCODE_GUIDE.</summary>
        public const int cGuide = 172;

        /// <summary>Android key code KEYCODE_CAPTIONS.</summary>
        public const int cCaptions = 175;

        /// <summary>Android key code KEYCODE_SETTINGS.</summary>
        public const int cSettings = 176;

        /// <summary>Android key code KEYCODE_PROG_RED.</summary>
        public const int cRed = 183;

        /// <summary>Android key code KEYCODE_PROG_GREEN.</summary>
        public const int cGreen = 184;

        /// <summary>Android key code KEYCODE_PROG_YELLOW.</summary>
        public const int cYellow = 185;

        /// <summary>Android key code KEYCODE_PROG_BLUE.</summary>
        public const int cBlue = 186;

        /// <summary>Android key code KEYCODE_MEDIA_AUDIO_TRACK.</summary>
        public const int cAudio = 222;

        /// <summary>Android key code KEYCODE_SLEEP.</summary>
        public const int cSleep = 223;

        /// <summary>Android key code KEYCODE_WAKEUP.</summary>
        public const int cWakeUp = 224;

        /// <summary>Android key code KEYCODE_LAST_CHANNEL.</summary>
        public const int cLast = 229;

        /// <summary>Android key code KEYCODE_MEDIA_SKIP_FORWARD.</summary>
        public const int cSkipAhead = 272;

        /// <summary>Android key code KEYCODE_MEDIA_SKIP_BACKWARD.</summary>
        public const int cSkipBack = 273;

        /// <summary>
        /// Starts the device unavailable and powered off until setDevicePower reports otherwise.
        /// </summary>
        public AndroidTVPlayer(SOLNOTECAndroidTV tv)
        {
            _tv = tv;

            // Identity placeholders; setStaticProperty may overwrite Manufacturer and Model later.
            Number = 1;
            Name = "Android TV";
            Manufacturer = "Android TV";
            Model = "Android TV";
            isAvailable = false;

            power.state = SOLNOTECDevicePowerState.Off;
            // Power on, off and toggle map to three separate keys: wake-up, sleep and power. These
            // are parameterless lambdas, unlike the handlers built by sendKeyWithConsole, and they
            // write nothing to the console.
            power.onOn = () => sendKeyNoWait(cWakeUp);
            power.onOff = () => sendKeyNoWait(cSleep);
            power.onToggle = () => sendKeyNoWait(cPower);

            // Each call configures one capability. menus, mediaExtras and liveTV replace their
            // capability object before attaching handlers, so calling one of them again discards
            // every handler set earlier on that object.
            mediaDevice();
            transport();
            menus();
            mediaExtras();
            liveTV();
        }

        /// <summary>
        /// Known app names by Android app package.
        /// </summary>
        private static readonly Dictionary<string, string> cAppNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Google / Android system
            { "com.google.android.tvlauncher",                 "Android TV Home" },
            { "com.google.android.apps.tv.launcherx",          "Google TV Home" },
            { "com.android.tv.settings",                       "Android TV Settings" },
            { "com.android.settings", "Android Settings" },
            { "com.android.vending", "Play Store" },
            { "com.google.android.katniss", "Google TV" },
            { "com.google.android.apps.mediashell", "Google Cast TV Receiver" },
            { "com.android.chrome", "Google Chrome" },
            // Streaming
            { "com.netflix.ninja", "Netflix" },
            { "com.amazon.avod.thirdpartyclient", "Prime Video" },
            { "com.disney.disneyplus", "Disney+" },
            { "com.hbo.hbonow", "HBO Max" },
            { "com.apple.atve.androidtv.appletv", "Apple TV" },
            { "com.spotify.tv.android", "Spotify" },
            { "com.google.android.apps.youtube.tv", "YouTube" },
            { "com.google.android.youtube.tv", "YouTube" },
            { "com.liskovsoft.smarttubetv.beta", "YouTube" },
            { "com.vanced.android.apps.youtube", "YouTube" },
            // Video / home-theater
            { "com.plexapp.android", "Plex" },
            { "org.xbmc.kodi", "Kodi" },
            { "org.videolan.vlc", "VLC" },
            // Misc
            { "com.google.android.apps.nbu.files", "Files by Google" },
            { "com.google.android.deskclock", "Clock" },
            { "com.google.android.music", "Google Play Music" },
            { "com.google.android.dreams.chaos", "Chaos Screensaver" },
            { "com.google.android.pano.asterism", "Live TV app" },
            { "android.media.tv", "Channel Input" },
            { "com.android.systemui", "Android System UI" },
        };

        /// <summary>
        /// These accessors read Capabilities on every call instead of caching, so once menus,
        /// mediaExtras or liveTV assigns a new object, the matching accessor returns that new
        /// object.
        /// </summary>
        public SOLNOTECDevicePower power { get { return Capabilities.devicePower; } }
        public SOLNOTECMediaDevice media { get { return Capabilities.mediaDevice; } }
        public SOLNOTECMediaPlayback playback { get { return Capabilities.mediaPlayback; } }
        public SOLNOTECMenuButton menu { get { return Capabilities.menuButton; } }
        public SOLNOTECMediaMenuButton mediaMenu { get { return Capabilities.mediaMenuButton; } }
        public SOLNOTECMediaChannel channel { get { return Capabilities.mediaChannel; } }
        public SOLNOTECAndroidTV tv { get { return _tv; } }

        /// <summary>
        /// Builds a handler that ignores its SOLNOTECCommandFunction argument and always pulses the
        /// given key. The console message is written once, here, when the handler is built during
        /// setup, not each time the handler runs.
        /// </summary>
        private Action<SOLNOTECCommandFunction> sendKeyWithConsole(int code)
        {
            onConsole?.Invoke($"Release capability method - key({code})");
            return function => sendKeyNoWait(code);
        }

        private void mediaDevice()
        {
            onConsole?.Invoke("Release capability - physical media ports");
            // Both nodes and the connector share this one list instance, so a change made through
            // any of them shows in all three.
            var contentAttributes = new List<SOLNOTECMediaDeviceContentAttribute>() { SOLNOTECMediaDeviceContentAttribute.Video, SOLNOTECMediaDeviceContentAttribute.Audio };
            media.hasNodeSubContainers = false;
            media.hasRoute = false;

            // Two nodes are defined: cOutput, the output that leaves the device, and cSource, the
            // internal player that feeds it; only cOutput gets a connector.
            media.nodes[cOutput] = new SOLNOTECMediaDeviceNode()
            {
                Entity = null,
                Name = "Android TV Output",
                ContentAttributes = contentAttributes,
                SubContainerId = null
            };

            media.connectors[cOutput] = new SOLNOTECMediaDeviceConnector()
            {
                Name = "Android TV Output",
                Node = cOutput,
                Group = null,
                SlotLabel = null,
                Type = SOLNOTECMediaDeviceConnectorType.Hdmi,
                ContentAttributes = contentAttributes
            };

            media.nodes[cSource] = new SOLNOTECMediaDeviceNode()
            {
                Entity = null,
                Name = "Android TV",
                ContentAttributes = contentAttributes,
                SubContainerId = null
            };

            // The output lists cSource as its only video and audio source and is marked
            // permanently active, and the active route below already points both video and audio
            // at cSource.
            media.availableRoutes[cOutput] = new SOLNOTECMediaDeviceAvailableRoute()
            {
                VideoSources = new List<string>() { cSource },
                AudioSources = new List<string>() { cSource },
                PermanentlyActive = true
            };

            media.activeRoutes[cOutput] = new SOLNOTECMediaDeviceActiveRoute()
            {
                Video = cSource,
                Audio = cSource
            };
        }

        private void transport()
        {
            onConsole?.Invoke("Release capability - Transport Controls");
            // Status starts at Stop while hasStatus is false. hasContentInfo is the only flag set
            // true, and contentInfo is where setPlaybackAppName writes the current app title.
            playback.status = SOLNOTECMediaPlaybackPlaybackStatus.Stop;
            playback.contentInfo = new SOLNOTECMediaPlaybackContentInfo();

            playback.hasStatus = false;
            playback.hasContentInfo = true;
            playback.hasChapterPosition = false;
            playback.hasPosition = false;
            playback.hasRepeatMode = false;
            playback.hasShuffleMode = false;
            playback.hasEject = false;
            playback.hasFavorite = false;
            playback.hasFirst = false;
            playback.hasLast = false;
            playback.hasLive = false;
            playback.hasNextDisc = false;
            playback.hasPreviousDisc = false;
            playback.hasRecord = false;
            playback.hasRepeat = false;
            playback.hasReplay = false;
            playback.hasSelectItem = false;
            playback.hasSetRepeatMode = false;
            playback.hasSetShuffleMode = false;
            playback.hasShuffle = false;
            playback.hasSpeedSlow = false;
            playback.hasUserFeedbackNegative = false;
            playback.hasUserFeedbackPositive = false;

            // Scan maps to the fast-forward and rewind keys, while skip maps to the separate
            // skip-forward and skip-backward keys.
            playback.onPlay = sendKeyWithConsole(cPlay);
            playback.onPause = sendKeyWithConsole(cPause);
            playback.onTogglePlayPause = sendKeyWithConsole(cPlayPause);
            playback.onStop = sendKeyWithConsole(cStop);
            playback.onNext = sendKeyWithConsole(cNext);
            playback.onPrevious = sendKeyWithConsole(cPrevious);
            playback.onForwardSkip = sendKeyWithConsole(cSkipAhead);
            playback.onReverseSkip = sendKeyWithConsole(cSkipBack);
            playback.onForwardScan = sendKeyWithConsole(cForward);
            playback.onReverseScan = sendKeyWithConsole(cRewind);
        }

        private void menus()
        {
            onConsole?.Invoke("Release capability - Menu Navigation");
            // A new menu object replaces the existing one before any handler is attached. The menu
            // accessor then returns this new object, so the handlers below land on it; handlers
            // set before this assignment would stay on the discarded object.
            Capabilities.menuButton = new SOLNOTECMenuButton()
            {
                hasClear = false,
                hasExit = false,
                hasOptions = false,
                hasPopupMenu = false,
                hasTopMenu = false
            };
            menu.onUp = sendKeyWithConsole(cUp);
            menu.onDown = sendKeyWithConsole(cDown);
            menu.onLeft = sendKeyWithConsole(cLeft);
            menu.onRight = sendKeyWithConsole(cRight);
            menu.onSelect = sendKeyWithConsole(cCenter);
            menu.onBack = sendKeyWithConsole(cBack);
            menu.onHome = sendKeyWithConsole(cHome);
            menu.onMenu = sendKeyWithConsole(cMenu);
            menu.onInfo = sendKeyWithConsole(cInfo);
            menu.onSettings = sendKeyWithConsole(cSettings);
            menu.onSearch = sendKeyWithConsole(cSearch);
            menu.onPageUp = sendKeyWithConsole(cPageUp);
            menu.onPageDown = sendKeyWithConsole(cPageDown);
        }

        private void mediaExtras()
        {
            onConsole?.Invoke("Release capability - Media Extensions");
            // Guide, captions, audio track and the four colour buttons.
            Capabilities.mediaMenuButton = new SOLNOTECMediaMenuButton()
            {
                hasLetterButtonA = false,
                hasLetterButtonB = false,
                hasLetterButtonC = false,
                hasLetterButtonD = false,
                hasOnDemand = false,
                hasVideo = false
            };
            // Same replace-then-attach order as menus. The letter-button, on-demand and video
            // flags are false, and no key is bound for them here.
            mediaMenu.onGuide = sendKeyWithConsole(cGuide);
            mediaMenu.onSubtitle = sendKeyWithConsole(cCaptions);
            mediaMenu.onAudio = sendKeyWithConsole(cAudio);
            mediaMenu.onColorButtonRed = sendKeyWithConsole(cRed);
            mediaMenu.onColorButtonGreen = sendKeyWithConsole(cGreen);
            mediaMenu.onColorButtonYellow = sendKeyWithConsole(cYellow);
            mediaMenu.onColorButtonBlue = sendKeyWithConsole(cBlue);
        }

        private void liveTV()
        {
            onConsole?.Invoke("Release capability - Channel Surfing");
            Capabilities.mediaChannel = new SOLNOTECMediaChannel()
            {
                hasCurrent = false,
                hasName = false,
                hasSet = false
            };
            // Only relative channel moves are bound: up, down and last channel. Current, name and
            // direct set are flagged absent.
            channel.onUp = sendKeyWithConsole(cChannelUp);
            channel.onDown = sendKeyWithConsole(cChannelDn);
            channel.onLast = sendKeyWithConsole(cLast);
        }

        internal void setStaticProperty(string vendor, string model, string firmware)
        {
            // Firmware is only logged. A null, empty or whitespace vendor or model keeps the
            // previous value, so the constructor defaults stay until a real value arrives. Values
            // are trimmed before storing, and unlike the other two setters this one raises no
            // onUpdate.
            onConsole?.Invoke($"TV properties: {vendor} - {model} - {firmware}");
            if (!string.IsNullOrWhiteSpace(vendor))
                Manufacturer = vendor.Trim();
            if (!string.IsNullOrWhiteSpace(model))
                Model = model.Trim();
        }

        internal void setDevicePower(bool powerOn)
        {
            onConsole?.Invoke($"Device power: {powerOn}");
            // true maps to Online and false to Off. The early return means onUpdate fires only on
            // a change: two true reports in a row from Off raise one update, and the second call
            // stops at the comparison.
            var state = powerOn ? SOLNOTECDevicePowerState.Online : SOLNOTECDevicePowerState.Off;
            if (power.state == state) return;
            power.state = state;
            _tv.onUpdate?.Invoke(this);
        }

        internal void setPlaybackAppName(string app)
        {
            onConsole?.Invoke($"Playback app name: {app}");
            var title = appName(app);
            // A repeated report of the same package gives the same title and stops here without a
            // second update. A null contentInfo falls through and is rebuilt.
            if (playback.contentInfo != null && playback.contentInfo.Title == title) return;
            // The new contentInfo holds only the title, so any other fields on the previous object
            // are dropped.
            playback.contentInfo = new SOLNOTECMediaPlaybackContentInfo() { Title = title };
            _tv.onUpdate?.Invoke(this);
        }

        /// <summary>
        /// App name for a package name, or the package name when unknown.
        /// </summary>
        public static string appName(string package)
        {
            package = (package ?? string.Empty).Trim();
            // Null, empty and whitespace-only input all become empty after trimming and return
            // empty.
            if (package.Length == 0) return string.Empty;

            string name;
            // The lookup ignores case through the table's comparer and runs on the trimmed name.
            if (cAppNames.TryGetValue(package, out name))
                return name;
            // The fallback takes the text after the last dot and upper-cases its first letter. For
            // example, "com.example.myapp" gives "Myapp", and a name with no dot, such as "kodi",
            // gives "Kodi".
            int dot = package.LastIndexOf('.');
            string label = dot >= 0 ? package.Substring(dot + 1) : package;
            // A trailing dot leaves an empty label, so "com.example." is returned unchanged.
            return label.Length == 0 ? package : char.ToUpperInvariant(label[0]) + label.Substring(1);
        }

        private void sendKeyNoWait(int code)
        {
            // Every key goes out as a single Pulse, whichever handler triggered it, and nothing
            // here waits for or checks a result.
            _tv.key(code, SOLNOTECCommandFunction.Pulse);
        }
    }
}
