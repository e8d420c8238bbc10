/*
 * Holds the fixed table of rules that Startup manager uses to judge startup entries, built once
 * when the class is first used and never changed by this code. Each rule has an id, a verdict, the
 * signer names and file names it matches, a one-line explanation and a link. Some rules also
 * narrow or qualify the match with OnlyIf, ValueNamePrefix or ValueNames, or add longer text
 * through Detail. Several rules share a publisher or a file name, so each one is told apart from
 * the others by the fields it does not share.
 */
namespace LanviVan.Core.Startup;

/// <summary>
/// How Startup manager sorts a startup entry.
///
/// Each rule matches an entry by the publisher that signed it and by its file name. It then gives a
/// verdict, a short explanation and a link to the company that makes the thing named.
///
/// Keep on.                             Windows, device drivers and their settings tools (Realtek,
///                                      Synaptics, Elan, Logitech, Razer, Wacom, display
///                                      calibration), security software, work security and device
///                                      management, VPNs, file syncing and backup, password
///                                      managers, accessibility tools and the Java updater.
/// Up to you.                           Brother's Scan button helper, Creative Cloud, the iTunes
///                                      helper, Riot Vanguard, FxSound and work chat.
/// Suggested off.                       Adobe's extra update check and helpers, Edge, Chrome and
///                                      Opera background starts, retired Skype and classic Teams,
///                                      game launchers, Discord, Spotify, Notion and OneNote's
///                                      clipping tool.
/// </summary>
internal static class StartupRules
{
    /// <summary>
    /// A single signer name, so rules wrap it in their own array. It is the plain company signer,
    /// not the "Microsoft Windows" signers of the windows rule. That is why Microsoft's own apps,
    /// such as OneDrive, Edge, Skype, classic Teams, OneNote's clipping tool and Teams under work
    /// chat, get separate verdicts here instead of the Windows one. Being a const, it is usable
    /// whatever the order of the fields.
    /// </summary>
    private const string Microsoft = "Microsoft Corporation";
    /// <summary>
    /// Adobe's signer names, once under the current company name and once under the older one. The
    /// five Adobe rules all use this same array as their publisher list. It is a static readonly
    /// field, so it must stay declared above All: static fields are set up in the order they are
    /// written, and if it moved below All it would still be null while All's entries are being
    /// built.
    /// </summary>
    private static readonly string[] Adobe = { "Adobe Inc.", "Adobe Systems Incorporated" };
    /// <summary>
    /// Apple's signer name, used as is by the iCloud and iTunes helper rules. Like Adobe, it must
    /// stay declared above All so that it is already set when All is built.
    /// </summary>
    private static readonly string[] Apple = { "Apple Inc." };
    /// <summary>
    /// Google's signer names, with and without the trailing "LLC" form. They are shared by the
    /// Google Drive and Chrome background rules, and like the other arrays this one must stay
    /// declared above All.
    /// </summary>
    private static readonly string[] Google = { "Google LLC", "Google Inc" };

    /// <summary>
    /// Signer spellings that differ only in case, punctuation or a trailing dot, such as "Inc" and
    /// "Inc.", are listed separately, and file names get the same treatment, as with nordvpn.exe
    /// and NordVPN.exe. Overlaps are settled by the fields that differ. Riot's client and Vanguard
    /// share a signer but have different file names. Cisco Systems appears in both the VPN and work
    /// chat rules, again with different files. Update.exe is matched under Microsoft plus a fixed
    /// value name for classic Teams, and under Discord's signers for Discord. The two AdobeARM
    /// rules match the same signers and files and differ only by OnlyIf and their order.
    /// </summary>
    public static readonly IReadOnlyList<StartupRule> All = new List<StartupRule>
    {
        new("windows", StartupVerdict.KeepOn,
            new[] { "Microsoft Windows", "Microsoft Windows Publisher" }, Array.Empty<string>(),
            "Part of Windows.",
            "https://learn.microsoft.com/en-us/windows/win32/seccrypto/catalog-files"),

        new("driver-package", StartupVerdict.KeepOn,
            new[] { "Microsoft Windows Hardware Compatibility Publisher" }, Array.Empty<string>(),
            "Installed with a device driver. It may be what makes a device or its extra features work.",
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/whql-release-signature"),

        new("realtek-audio", StartupVerdict.KeepOn,
            new[] { "Realtek Semiconductor Corp." },
            new[] { "RtkAudUService64.exe", "RtkNGUI64.exe", "RAVCpl64.exe", "RAVBg64.exe" },
            "Runs your sound settings, such as detecting headphones.",
            "https://www.realtek.com/Product/Index?id=577"),

        new("synaptics-touchpad", StartupVerdict.KeepOn,
            new[] { "Synaptics Incorporated" }, new[] { "SynTPEnh.exe", "SynTPHelper.exe" },
            "Makes your touchpad's gestures and settings work.",
            "https://www.synaptics.com/products/touchpad-family"),

        new("elan-touchpad", StartupVerdict.KeepOn,
            new[] { "ELAN Microelectronics Corp.", "ELAN Microelectronics Corporation" },
            new[] { "ETDCtrl.exe", "ETDCtrlHelper.exe" },
            "Makes your touchpad's gestures and settings work.",
            "https://www.emc.com.tw/emc/en/Product/Product/TouchPad"),

        new("logitech-devices", StartupVerdict.KeepOn,
            new[] { "Logitech Inc", "Logitech Europe S.A.", "Logitech Inc." },
            new[] { "logioptionsplus_agent.exe", "LogiOptions.exe", "LogiOptionsMgr.exe", "lghub.exe", "lghub_agent.exe" },
            "Applies your Logitech mouse and keyboard settings, such as what the buttons do.",
            "https://www.logitech.com/en-us/software/logi-options-plus.html"),

        new("razer-synapse", StartupVerdict.KeepOn,
            new[] { "Razer USA Ltd.", "Razer USA Ltd" }, new[] { "RazerAppEngine.exe", "Razer Synapse 3.exe", "Razer Synapse Service Process.exe" },
            "Applies your Razer device settings, such as buttons, lighting and macros.",
            "https://www.razer.com/synapse-4"),

        new("wacom-pen", StartupVerdict.KeepOn,
            new[] { "Wacom Co., Ltd.", "Wacom Co.,Ltd." }, new[] { "Wacom_TabletUser.exe", "WacomHost.exe", "Wacom_Tablet.exe" },
            "Makes your pen tablet's pressure and buttons work.",
            "https://www.wacom.com/en-us/support/product-support/drivers"),

        // Older releases are signed by X-Rite, current ones by Calibrite LLC, so both are listed.
        new("display-calibration", StartupVerdict.KeepOn,
            new[] { "X-Rite, Incorporated", "X-Rite Inc.", "Calibrite LLC" },
            new[] { "i1ProfilerTray.exe", "calibrite PROFILER Tray.exe" },
            "Loads your display's colour calibration.",
            "https://calibrite.com/us/software-downloads/"),

        // A printer accessory, not a printing binary: it brings up the Scan button monitor. The
        // printer itself needs none of it.
        new("brother-controlcenter", StartupVerdict.UpToYou,
            new[] { "Brother Industries, Ltd." }, new[] { "BrCcBoot.exe", "BrCtrlCntr.exe" },
            "Lets the Scan button on your Brother printer send scans to this PC. Printing works without it.",
            "https://support.brother.com/g/s/id/htmldoc/printer/cv_hl3230cdw/use/manual/index.html"),

        new("security-software", StartupVerdict.KeepOn,
            new[] { "Gen Digital Inc.", "NortonLifeLock Inc", "NortonLifeLock Inc.", "Symantec Corporation",
                "Avast Software s.r.o.", "AVG Technologies USA, LLC", "McAfee, LLC", "McAfee, Inc.",
                "Bitdefender SRL", "ESET, spol. s r.o.", "AO Kaspersky Lab", "Kaspersky Lab JSC",
                "Malwarebytes Inc", "Malwarebytes Inc.", "Malwarebytes Corporation", "Sophos Ltd",
                "Trend Micro, Inc.", "Webroot Inc.", "F-Secure Corporation", "WithSecure Oyj",
                "CrowdStrike, Inc.", "SentinelOne Inc.", "Emsisoft Ltd" },
            Array.Empty<string>(),
            "Keeps your security software running.",
            "https://support.microsoft.com/en-us/windows/stay-protected-with-windows-security-2ae0363d-0ada-c064-8b56-6a39afb6a963"),

        new("work-security", StartupVerdict.KeepOn,
            new[] { "Zscaler, Inc.", "Zscaler Inc." }, new[] { "ZSATray.exe", "ZSATrayManager.exe" },
            "Part of your organization's network security. Leave it to your IT team.",
            "https://help.zscaler.com/client-connector/about-zscaler-client-connector"),

        new("work-device-management", StartupVerdict.KeepOn,
            new[] { "Broadcom Inc", "Broadcom Inc.", "CA, Inc." }, new[] { "XcOfflineScheduleMonitor.exe" },
            "Part of the device management an organization uses for this PC. Leave it to your IT team.",
            "https://techdocs.broadcom.com/us/en/ca-enterprise-software/business-management/ca-mobile-device-management.html"),

        new("vpn-tailscale", StartupVerdict.KeepOn,
            new[] { "Tailscale Inc.", "Tailscale Inc" }, new[] { "tailscale-ipn.exe" },
            "Your VPN. It keeps this PC connected to your private network.",
            "https://tailscale.com/kb/1088/run-unattended"),

        new("vpn-cisco", StartupVerdict.KeepOn,
            new[] { "Cisco Systems, Inc." }, new[] { "vpnui.exe", "csc_ui.exe" },
            "Your VPN. It keeps this PC connected to your work network.",
            "https://www.cisco.com/c/en/us/support/security/secure-client-5/series.html"),

        new("vpn-globalprotect", StartupVerdict.KeepOn,
            new[] { "Palo Alto Networks", "Palo Alto Networks, Inc." }, new[] { "PanGPA.exe" },
            "Your VPN. It keeps this PC connected to your work network.",
            "https://docs.paloaltonetworks.com/globalprotect"),

        new("vpn-forticlient", StartupVerdict.KeepOn,
            new[] { "Fortinet Technologies (Canada) ULC", "Fortinet Inc" }, new[] { "FortiTray.exe", "FortiClient.exe" },
            "Your VPN and security client.",
            "https://docs.fortinet.com/product/forticlient"),

        new("vpn-other", StartupVerdict.KeepOn,
            new[] { "WireGuard LLC", "Proton AG", "Proton Technologies AG", "OpenVPN Inc.",
                "nordvpn s.a.", "NordVPN S.A.", "Express Technologies Ltd." },
            new[] { "wireguard.exe", "ProtonVPN.exe", "ProtonVPN.Client.exe", "openvpn-gui.exe",
                "nordvpn.exe", "NordVPN.exe", "ExpressVPN.exe" },
            "Your VPN. It keeps this PC connected the way you set it up.",
            "https://www.wireguard.com/install/"),

        new("onedrive", StartupVerdict.KeepOn, new[] { Microsoft },
            new[] { "OneDrive.exe", "OneDrive.Sync.Service.exe" },
            "Keeps your files in sync with OneDrive.",
            "https://support.microsoft.com/en-us/office/sync-files-with-onedrive-in-windows-615391c4-2bd3-4aae-a42a-858262e42a49"),

        new("dropbox", StartupVerdict.KeepOn,
            new[] { "Dropbox, Inc", "Dropbox, Inc." }, new[] { "Dropbox.exe" },
            "Keeps your files in sync with Dropbox.",
            "https://help.dropbox.com/installs/download-dropbox"),

        new("google-drive", StartupVerdict.KeepOn, Google, new[] { "GoogleDriveFS.exe" },
            "Keeps your files in sync with Google Drive.",
            "https://support.google.com/drive/answer/10838124"),

        new("icloud", StartupVerdict.KeepOn, Apple,
            new[] { "iCloudServices.exe", "iCloudDrive.exe", "iCloudPhotos.exe", "iCloud.exe", "iCloudHome.exe" },
            "Keeps iCloud Drive, Photos and your other iCloud items in sync.",
            "https://support.apple.com/guide/icloud-windows/welcome/icloud"),

        new("backblaze", StartupVerdict.KeepOn,
            new[] { "Backblaze Inc", "Backblaze, Inc." }, new[] { "bztray.exe", "bzbui.exe" },
            "Your backup. Backblaze needs it to keep backing up your files.",
            "https://www.backblaze.com/cloud-backup"),

        new("box-drive", StartupVerdict.KeepOn,
            new[] { "Box, Inc.", "Box, Inc" }, new[] { "Box.exe" },
            "Keeps your files in sync with Box.",
            "https://support.box.com/hc/en-us/articles/360043697194-Installing-Box-Drive"),

        new("password-manager", StartupVerdict.KeepOn,
            new[] { "AgileBits Inc.", "Bitwarden Inc.", "Keeper Security, Inc.", "Dashlane, Inc.",
                "LastPass US LP" },
            new[] { "1Password.exe", "Bitwarden.exe", "KeeperPasswordManager.exe", "Dashlane.exe", "LastPass.exe" },
            "Your password manager, ready to fill in passwords.",
            "https://support.1password.com/"),

        new("accessibility", StartupVerdict.KeepOn,
            new[] { "NV Access Limited", "NV Access Ltd", "Freedom Scientific Inc", "Freedom Scientific, Inc.",
                "Vispero", "Nuance Communications, Inc." },
            new[] { "nvda.exe", "nvda_slave.exe", "jfw.exe", "ZoomText.exe", "Fusion.exe", "natspeak.exe" },
            "An accessibility tool. Someone may rely on it being ready as soon as Windows starts.",
            "https://www.nvaccess.org/about-nvda/"),

        new("java-updater", StartupVerdict.KeepOn,
            new[] { "Oracle America, Inc.", "Oracle Corporation" }, new[] { "jusched.exe" },
            "Checks for Java security updates. Java has no other way to update itself.",
            "https://www.java.com/en/download/help/java_update.html"),

        // Suggested off only where Acrobat's own scheduled update task is there; otherwise the
        // rule after it keeps the check on.
        new("adobe-arm-extra", StartupVerdict.SuggestOff, Adobe,
            new[] { "AdobeARM.exe", "reader_sl.exe" },
            "Acrobat already checks for updates through its own scheduled task, so this extra check at sign-in is not needed.",
            "https://www.adobe.com/devnet-docs/acrobatetk/tools/PrefRef/Windows/Updater-Win.html")
        { OnlyIf = new OtherUpdater("Adobe Acrobat Update Task", null,
            "the Adobe Acrobat Update Task scheduled task") },

        new("adobe-arm", StartupVerdict.KeepOn, Adobe, new[] { "AdobeARM.exe", "reader_sl.exe" },
            "Checks for Acrobat and Reader security updates.",
            "https://www.adobe.com/devnet-docs/acrobatetk/tools/PrefRef/Windows/Updater-Win.html"),

        // Syncs a reviewer's comments and recently used files with Adobe's cloud. What is lost when
        // it is off is the shared-review sync, so this is suggested rather than decided for anyone
        // and says that much.
        new("adobe-collab-sync", StartupVerdict.SuggestOff, Adobe, new[] { "AdobeCollabSync.exe" },
            "Syncs Acrobat's shared reviews and recent files with Adobe's cloud. It is only needed while you use Acrobat.",
            "https://www.adobe.com/devnet-docs/acrobatetk/tools/PrefRef/Windows/Workflows.html")
        { Detail = "Acrobat Collaboration Synchronizer. Turning off its startup entry leaves the program installed and Acrobat's own settings unchanged. If shared reviews stop syncing, turn it back on." },

        // Loads tutorials and templates for Adobe's desktop apps. Adobe starts it by itself when an
        // app needs it.
        new("adobe-ccx-process", StartupVerdict.SuggestOff, Adobe, new[] { "CCXProcess.exe" },
            "Loads tutorials and templates for Adobe apps. Adobe starts it by itself when you open one of them.",
            "https://helpx.adobe.com/x-productkb/global/ccxprocess-os-scheduler.html"),

        new("adobe-creative-cloud", StartupVerdict.UpToYou, Adobe,
            new[] { "Creative Cloud.exe", "Adobe Desktop Service.exe" },
            "Keeps Adobe Fonts and cloud files ready in your Adobe apps. Fine to turn off if you do not use them.",
            "https://helpx.adobe.com/x-productkb/global/adobe-background-processes.html"),

        new("itunes-helper", StartupVerdict.UpToYou, Apple, new[] { "iTunesHelper.exe" },
            "Helps iTunes find your iPhone or iPad. Apple advises leaving it on if you use iTunes with a device.",
            "https://support.apple.com/en-us/102018"),

        // Browsers also register themselves to start in the background. These rules match the value
        // name's prefix as well as the program.
        new("edge-startup-boost", StartupVerdict.SuggestOff, new[] { Microsoft }, new[] { "msedge.exe" },
            "Starts Microsoft Edge in the background so it opens a little faster. Edge works and updates the same without it.",
            "https://support.microsoft.com/en-us/edge/get-help-with-startup-boost")
        { ValueNamePrefix = "MicrosoftEdgeAutoLaunch_" },

        new("chrome-background", StartupVerdict.SuggestOff, Google, new[] { "chrome.exe" },
            "Keeps Chrome running in the background for apps and extensions. Chrome opens and updates normally without it.",
            "https://support.google.com/chrome/answer/95414")
        { ValueNamePrefix = "GoogleChromeAutoLaunch_" },

        new("opera-assistant", StartupVerdict.SuggestOff,
            new[] { "Opera Norway AS", "Opera Software AS" }, new[] { "browser_assistant.exe" },
            "Opera's desktop helper, which shows news and offers. The Opera browser works without it.",
            "https://forums.opera.com/topic/31599/opera-browser-assistant"),

        new("skype-retired", StartupVerdict.SuggestOff,
            new[] { Microsoft, "Skype Software Sarl" }, new[] { "Skype.exe" },
            "Microsoft retired Skype in May 2025, so it no longer works.",
            "https://support.microsoft.com/en-us/skype/skype-is-retiring-in-may-2025-what-you-need-to-know-2a7d2501-427f-485e-8be0-2068a9f90472"),

        // Classic Teams ran on Squirrel under its own value name; only that value is matched here.
        new("teams-classic-retired", StartupVerdict.SuggestOff, new[] { Microsoft },
            new[] { "Update.exe" },
            "This is classic Microsoft Teams, which Microsoft retired in 2025. The new Teams has its own entry.",
            "https://learn.microsoft.com/en-us/microsoftteams/teams-classic-client-end-of-availability")
        { ValueNames = new[] { "com.squirrel.Teams.Teams" } },

        new("steam", StartupVerdict.SuggestOff, new[] { "Valve Corp.", "Valve" }, new[] { "steam.exe" },
            "Steam opens by itself when you start one of its games, so it does not need to start with Windows.",
            "https://support.sega.com/hc/en-us/articles/201556611-Disable-Steam-from-running-at-start-up")
        { Detail = "Game updates download while Steam is open, so they may wait until you next open it." },
        new("epic-games", StartupVerdict.SuggestOff,
            new[] { "Epic Games Inc.", "Epic Games, Inc." }, new[] { "EpicGamesLauncher.exe" },
            "The Epic Games Launcher opens when you start one of its games, so it does not need to start with Windows.",
            "https://www.epicgames.com/help/en-US/c-Category_EpicGamesStore/c-EpicGamesStore_LauncherSupport/how-to-stop-the-epic-games-launcher-from-running-on-pc-startup-a000090995"),
        new("ea-app", StartupVerdict.SuggestOff,
            new[] { "Electronic Arts, Inc.", "Electronic Arts Inc." }, new[] { "EADesktop.exe", "EALauncher.exe", "Origin.exe" },
            "The EA app opens when you start one of its games, so it does not need to start with Windows.",
            "https://forums.ea.com/discussions/ea-app-general-discussion-en/re-how-do-i-prevent-the-ea-app-from-starting-with-windows/7546572"),
        new("battle-net", StartupVerdict.SuggestOff,
            new[] { "Blizzard Entertainment, Inc.", "Blizzard Entertainment Inc." }, new[] { "Battle.net.exe", "Battle.net Launcher.exe" },
            "Battle.net opens when you start one of its games, so it does not need to start with Windows.",
            "https://eu.battle.net/support/en/article/358265"),
        new("ubisoft-connect", StartupVerdict.SuggestOff,
            new[] { "Ubisoft Entertainment Sweden AB", "Ubisoft Entertainment", "UBISOFT ENTERTAINMENT INC." }, new[] { "UbisoftConnect.exe", "upc.exe" },
            "Ubisoft Connect opens when you start one of its games, so it does not need to start with Windows.",
            "https://www.ubisoft.com/en-us/help/article/000063173/-Ubisoft-Connect-PC"),
        new("gog-galaxy", StartupVerdict.SuggestOff, new[] { "GOG sp. z o.o.", "GOG Sp. z o.o." }, new[] { "GalaxyClient.exe" },
            "GOG Galaxy opens when you start one of its games, so it does not need to start with Windows.",
            "https://support.gog.com/hc/en-us/sections/360004396318-GOG-GALAXY"),
        new("riot-client", StartupVerdict.SuggestOff, new[] { "Riot Games, Inc." }, new[] { "RiotClientServices.exe" },
            "The Riot Client opens when you start a Riot game, so it does not need to start with Windows.",
            "https://support.riotgames.com/en-us/riot/client/riot-client-faq"),
        new("riot-vanguard", StartupVerdict.UpToYou, new[] { "Riot Games, Inc." }, new[] { "vgtray.exe" },
            "Part of Riot Vanguard, the anti-cheat some Riot games need.",
            "https://support.riotgames.com/en-us/riot/performance/what-is-vanguard"),
        new("discord", StartupVerdict.SuggestOff, new[] { "Discord Inc.", "Discord Inc" }, new[] { "Update.exe", "Discord.exe" },
            "You can open Discord when you want it. Messages and calls only arrive while it is open.",
            "https://support.discord.com/hc/en-us/articles/211339918-How-do-I-disable-auto-start-on-launch"),
        new("spotify", StartupVerdict.SuggestOff, new[] { "Spotify AB", "Spotify AB." }, new[] { "Spotify.exe", "SpotifyLauncher.exe" },
            "You can open Spotify when you want music. Nothing is lost by starting it yourself.",
            "https://community.spotify.com/t5/Desktop-Windows/Spotify-starting-automatically/td-p/4388235"),
        new("notion", StartupVerdict.SuggestOff, new[] { "Notion Labs, Inc.", "Notion Labs, Inc" }, new[] { "Notion.exe" },
            "You can open Notion when you need it. Your pages are saved online, and reminders show only while it is open.",
            "https://www.notion.com/help/notion-for-desktop"),
        new("onenote-send-to", StartupVerdict.SuggestOff, new[] { Microsoft }, new[] { "ONENOTEM.EXE" },
            "Puts OneNote's Send to OneNote clipping tool by the clock. OneNote itself works without it.",
            "https://learn.microsoft.com/en-us/answers/questions/2806545/how-to-stop-onenote-from-startup"),
        new("fxsound", StartupVerdict.UpToYou,
            new[] { "FxSound, LLC", "FxSound LLC" }, new[] { "FxSound.exe" },
            "Adds FxSound's sound effects. Your sound works without it, just without the effects.",
            "https://www.fxsound.com/learning-center"),

        // Work chat: Microsoft Teams, Cisco Webex, Zoom and Slack. Messages only arrive while the
        // app is open, so the choice is left to the user.
        new("work-chat", StartupVerdict.UpToYou,
            new[] { Microsoft, "Cisco WebEx LLC", "Cisco Systems, Inc.", "Zoom Video Communications, Inc.",
                "Slack Technologies, Inc.", "Slack Technologies, LLC" },
            new[] { "ms-teams.exe", "WebexHost.exe", "Webex.exe", "CiscoCollabHost.exe", "Zoom.exe", "slack.exe" },
            "Work chat and calls only arrive while it is open, so this one is your call.",
            "https://learn.microsoft.com/en-us/microsoftteams/new-teams-desktop-admin"),
    };
}
