/*
 * Maps casual software names to WinGet package IDs through one static dictionary with
 * case-insensitive keys, and offers exact lookup, category listing, per-category grouping and
 * substring search over it. Several alias keys share one value tuple, so every method that returns
 * entries dedupes by WinGet ID to show each package once. No method here changes the dictionary;
 * all of them only read it. The LINQ methods return deferred sequences, so the dictionary is read
 * when the caller enumerates the result, not when the method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Provides WinGet package ID and friendly names for common Windows software.
/// This mapping allows the Software Agent to resolve user-friendly names like "Brave" or
/// "Chrome" into the correct WinGet package IDs for install/repair/uninstall operations.
/// 
/// WinGet package IDs follow the pattern: Publisher.AppName
/// Examples: Google.Chrome, Mozilla.Firefox, Brave.Brave, Microsoft.VisualStudioCode
/// </summary>
public static class CommonSoftwareCatalog
{
    /// <summary>
    /// Dictionary mapping user-friendly software names to WinGet package IDs.
    /// Keys are matched case-insensitively.
    /// Values use the standard WinGet package ID format (Publisher.AppName).
    /// </summary>
    public static readonly Dictionary<string, (string WingetId, string DisplayName, string Category)> Packages = new(StringComparer.OrdinalIgnoreCase)
    {
        // Web Browsers
        ["Chrome"] = ("Google.Chrome", "Google Chrome", "Browsers"),
        ["Google Chrome"] = ("Google.Chrome", "Google Chrome", "Browsers"),
        ["Firefox"] = ("Mozilla.Firefox", "Mozilla Firefox", "Browsers"),
        ["Mozilla Firefox"] = ("Mozilla.Firefox", "Mozilla Firefox", "Browsers"),
        ["Edge"] = ("Microsoft.Edge", "Microsoft Edge", "Browsers"),
        ["Microsoft Edge"] = ("Microsoft.Edge", "Microsoft Edge", "Browsers"),
        ["Brave"] = ("Brave.Brave", "Brave Browser", "Browsers"),
        ["Brave Browser"] = ("Brave.Brave", "Brave Browser", "Browsers"),
        ["Opera"] = ("Opera.Opera", "Opera Browser", "Browsers"),
        ["Vivaldi"] = ("VivaldiTechnologies.Vivaldi", "Vivaldi Browser", "Browsers"),

        // Media Players
        ["VLC"] = ("VideoLAN.VLC", "VLC Media Player", "Media"),
        ["VLC Player"] = ("VideoLAN.VLC", "VLC Media Player", "Media"),
        ["VLC Media Player"] = ("VideoLAN.VLC", "VLC Media Player", "Media"),
        ["Spotify"] = ("Spotify.Spotify", "Spotify", "Media"),
        ["iTunes"] = ("Apple.iTunes", "iTunes", "Media"),
        ["Audacity"] = ("Audacity.Audacity", "Audacity", "Media"),
        ["OBS"] = ("OBSProject.OBSStudio", "OBS Studio", "Media"),
        ["OBS Studio"] = ("OBSProject.OBSStudio", "OBS Studio", "Media"),
        ["HandBrake"] = ("HandBrake.HandBrake", "HandBrake", "Media"),
        ["foobar2000"] = ("PeterPawlowski.foobar2000", "foobar2000", "Media"),
        ["MPC-HC"] = ("clsid2.mpc-hc", "MPC-HC", "Media"),

        // Communication
        ["Discord"] = ("Discord.Discord", "Discord", "Communication"),
        ["Zoom"] = ("Zoom.Zoom", "Zoom", "Communication"),
        ["Slack"] = ("SlackTechnologies.Slack", "Slack", "Communication"),
        ["Teams"] = ("Microsoft.Teams", "Microsoft Teams", "Communication"),
        ["Microsoft Teams"] = ("Microsoft.Teams", "Microsoft Teams", "Communication"),
        ["Skype"] = ("Microsoft.Skype", "Skype", "Communication"),
        ["Telegram"] = ("Telegram.TelegramDesktop", "Telegram Desktop", "Communication"),
        ["Telegram Desktop"] = ("Telegram.TelegramDesktop", "Telegram Desktop", "Communication"),
        ["WhatsApp"] = ("WhatsApp.WhatsApp", "WhatsApp", "Communication"),
        ["Signal"] = ("OpenWhisperSystems.Signal", "Signal", "Communication"),

        // Development Tools
        ["VS Code"] = ("Microsoft.VisualStudioCode", "Visual Studio Code", "Development"),
        ["VSCode"] = ("Microsoft.VisualStudioCode", "Visual Studio Code", "Development"),
        ["Visual Studio Code"] = ("Microsoft.VisualStudioCode", "Visual Studio Code", "Development"),
        ["Git"] = ("Git.Git", "Git", "Development"),
        ["GitHub Desktop"] = ("GitHub.GitHubDesktop", "GitHub Desktop", "Development"),
        ["Node"] = ("OpenJS.NodeJS.LTS", "Node.js LTS", "Development"),
        ["NodeJS"] = ("OpenJS.NodeJS.LTS", "Node.js LTS", "Development"),
        ["Node.js"] = ("OpenJS.NodeJS.LTS", "Node.js LTS", "Development"),
        ["Python"] = ("Python.Python.3.12", "Python 3.12", "Development"),
        ["Python3"] = ("Python.Python.3.12", "Python 3.12", "Development"),
        ["Docker Desktop"] = ("Docker.DockerDesktop", "Docker Desktop", "Development"),
        ["Docker"] = ("Docker.DockerDesktop", "Docker Desktop", "Development"),
        ["Postman"] = ("Postman.Postman", "Postman", "Development"),
        ["JetBrains Toolbox"] = ("JetBrains.Toolbox", "JetBrains Toolbox", "Development"),
        ["Sublime Text"] = ("SublimeHQ.SublimeText.4", "Sublime Text 4", "Development"),
        ["Atom"] = ("GitHub.Atom", "Atom", "Development"),
        ["Windows Terminal"] = ("Microsoft.WindowsTerminal", "Windows Terminal", "Development"),

        // Utilities
        ["7-Zip"] = ("7zip.7zip", "7-Zip", "Utilities"),
        ["7Zip"] = ("7zip.7zip", "7-Zip", "Utilities"),
        ["WinRAR"] = ("RARLab.WinRAR", "WinRAR", "Utilities"),
        ["Notepad++"] = ("Notepad++.Notepad++", "Notepad++", "Utilities"),
        ["PowerToys"] = ("Microsoft.PowerToys", "PowerToys", "Utilities"),
        ["TreeSize"] = ("JAMSoftware.TreeSize.Free", "TreeSize Free", "Utilities"),
        ["TreeSize Free"] = ("JAMSoftware.TreeSize.Free", "TreeSize Free", "Utilities"),
        ["Everything"] = ("voidtools.Everything", "Everything Search", "Utilities"),
        ["Everything Search"] = ("voidtools.Everything", "Everything Search", "Utilities"),
        ["ShareX"] = ("ShareX.ShareX", "ShareX", "Utilities"),
        ["WinSCP"] = ("WinSCP.WinSCP", "WinSCP", "Utilities"),
        ["PuTTY"] = ("PuTTY.PuTTY", "PuTTY", "Utilities"),
        ["CPU-Z"] = ("CPUID.CPU-Z", "CPU-Z", "Utilities"),
        ["HWiNFO"] = ("REALiX.HWiNFO", "HWiNFO", "Utilities"),
        ["Rufus"] = ("Rufus.Rufus", "Rufus", "Utilities"),
        ["Wireshark"] = ("WiresharkFoundation.Wireshark", "Wireshark", "Utilities"),
        ["CCleaner"] = ("Piriform.CCleaner", "CCleaner", "Utilities"),
        ["Revo Uninstaller"] = ("RevoUninstaller.RevoUninstaller", "Revo Uninstaller", "Utilities"),

        // Gaming
        ["Steam"] = ("Valve.Steam", "Steam", "Gaming"),
        ["Epic Games"] = ("EpicGames.EpicGamesLauncher", "Epic Games Launcher", "Gaming"),
        ["Epic Games Launcher"] = ("EpicGames.EpicGamesLauncher", "Epic Games Launcher", "Gaming"),
        ["GOG Galaxy"] = ("GOG.Galaxy", "GOG Galaxy", "Gaming"),
        ["EA App"] = ("ElectronicArts.EADesktop", "EA App", "Gaming"),
        ["Origin"] = ("ElectronicArts.EADesktop", "EA App", "Gaming"),
        ["Ubisoft Connect"] = ("Ubisoft.Connect", "Ubisoft Connect", "Gaming"),
        ["Battle.net"] = ("Blizzard.BattleNet", "Battle.net", "Gaming"),

        // Security
        ["Bitwarden"] = ("Bitwarden.Bitwarden", "Bitwarden", "Security"),
        ["KeePass"] = ("KeePass.KeePass", "KeePass", "Security"),
        ["KeePassXC"] = ("KeePassXCTeam.KeePassXC", "KeePassXC", "Security"),
        ["1Password"] = ("AgileBits.1Password", "1Password", "Security"),
        ["LastPass"] = ("LogMeIn.LastPass", "LastPass", "Security"),
        ["Malwarebytes"] = ("Malwarebytes.Malwarebytes", "Malwarebytes", "Security"),

        // Cloud Storage
        ["Dropbox"] = ("Dropbox.Dropbox", "Dropbox", "Cloud Storage"),
        ["Google Drive"] = ("Google.GoogleDrive", "Google Drive", "Cloud Storage"),
        ["OneDrive"] = ("Microsoft.OneDrive", "OneDrive", "Cloud Storage"),
        ["pCloud"] = ("pCloud.pCloudDrive", "pCloud Drive", "Cloud Storage"),
        ["MEGA"] = ("Mega.MEGASync", "MEGA Sync", "Cloud Storage"),

        // Office & Productivity
        ["LibreOffice"] = ("TheDocumentFoundation.LibreOffice", "LibreOffice", "Office"),
        ["Adobe Reader"] = ("Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat Reader", "Office"),
        ["Adobe Acrobat Reader"] = ("Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat Reader", "Office"),
        ["Acrobat Reader"] = ("Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat Reader", "Office"),
        ["Notion"] = ("Notion.Notion", "Notion", "Office"),
        ["Obsidian"] = ("Obsidian.Obsidian", "Obsidian", "Office"),
        ["Todoist"] = ("Doist.Todoist", "Todoist", "Office"),
        ["Evernote"] = ("Evernote.Evernote", "Evernote", "Office"),

        // Graphics & Design
        ["GIMP"] = ("GIMP.GIMP", "GIMP", "Graphics"),
        ["Paint.NET"] = ("dotPDN.PaintDotNet", "Paint.NET", "Graphics"),
        ["Inkscape"] = ("Inkscape.Inkscape", "Inkscape", "Graphics"),
        ["Blender"] = ("BlenderFoundation.Blender", "Blender", "Graphics"),
        ["Figma"] = ("Figma.Figma", "Figma", "Graphics"),
        ["Canva"] = ("Canva.Canva", "Canva", "Graphics"),

        // Java & .NET
        ["Java"] = ("Oracle.JDK.21", "Oracle JDK 21", "Runtime"),
        ["JDK"] = ("Oracle.JDK.21", "Oracle JDK 21", "Runtime"),
        [".NET SDK"] = ("Microsoft.DotNet.SDK.8", ".NET SDK 8", "Runtime"),
        ["dotnet"] = ("Microsoft.DotNet.SDK.8", ".NET SDK 8", "Runtime"),
    };

    /// <summary>
    /// Attempts to resolve a user-provided software name to its WinGet package ID.
    /// If the name is not known, both outputs are set to empty strings.
    /// </summary>
    /// <param name="name">User-provided software name</param>
    /// <param name="wingetId">Resolved WinGet package ID</param>
    /// <param name="displayName">Friendly display name</param>
    /// <returns>True if a known software was found, otherwise false</returns>
    public static bool TryResolve(string name, out string wingetId, out string displayName)
    {
        // Exact key lookup under the dictionary's OrdinalIgnoreCase comparer. "brave browser"
        // finds the "Brave Browser" entry, but " Brave" with a leading space or "Brave 64" does
        // not, because nothing here trims the name or matches part of it. Search handles partial
        // matches. A null name makes Dictionary.TryGetValue throw ArgumentNullException rather
        // than return false.
        if (Packages.TryGetValue(name, out var info))
        {
            // An alias can resolve to a display name that differs from the typed name. "Origin"
            // yields ElectronicArts.EADesktop with the display name "EA App", so callers should
            // show displayName rather than echo the input.
            wingetId = info.WingetId;
            displayName = info.DisplayName;
            return true;
        }

        // Out parameters must be assigned on every path. Empty strings rather than null let
        // callers read them without null checks, and the false return is the only signal of a
        // miss.
        wingetId = string.Empty;
        displayName = string.Empty;
        return false;
    }

    /// <summary>
    /// Gets all software in a specific category.
    /// </summary>
    /// <param name="category">Category name (e.g., "Browsers", "Development", "Media")</param>
    /// <returns>Enumerable of software entries in the specified category</returns>
    public static IEnumerable<(string Name, string WingetId, string DisplayName)> GetByCategory(string category)
    {
        // The category filter ignores case, so "browsers" and "Browsers" both match, and an
        // unknown category gives an empty sequence. DistinctBy keeps the first alias enumerated
        // for each WinGet ID. "Chrome" and "Google Chrome" therefore produce one row, whose Name
        // is whichever key came first rather than a fixed canonical alias.
        return Packages
            .Where(p => p.Value.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .Select(p => (p.Key, p.Value.WingetId, p.Value.DisplayName))
            .DistinctBy(p => p.WingetId);
    }

    /// <summary>
    /// Gets a list of all available software categories.
    /// </summary>
    public static IEnumerable<string> GetCategories()
    {
        // Distinct and OrderBy use default string comparison, unlike the case-insensitive filter
        // in GetByCategory, so two categories differing only in case would be listed separately
        // here. With the current values this yields eleven names, starting with Browsers, Cloud
        // Storage and Communication.
        return Packages.Values.Select(p => p.Category).Distinct().OrderBy(c => c);
    }

    /// <summary>
    /// Gets a summary of all software in the catalog, grouped by category.
    /// </summary>
    public static IEnumerable<(string Category, IEnumerable<(string WingetId, string DisplayName)> Software)> GetCatalogSummary()
    {
        // Groups on the exact Category string, sorts the groups by that key, and dedupes each
        // group's packages by WinGet ID. As a result, the "Media" group lists VLC once, although
        // "VLC", "VLC Player" and "VLC Media Player" all point to it. Both the outer sequence and
        // each inner Software sequence are deferred and are evaluated again on every enumeration.
        return Packages
            .GroupBy(p => p.Value.Category)
            .OrderBy(g => g.Key)
            .Select(g => (
                Category: g.Key,
                Software: g.Select(p => (p.Value.WingetId, p.Value.DisplayName))
                    .DistinctBy(p => p.WingetId)
            ));
    }

    /// <summary>
    /// Searches the catalog for software matching the given search term.
    /// </summary>
    /// <param name="searchTerm">Search term to match against software names</param>
    /// <returns>Matching software entries</returns>
    public static IEnumerable<(string Name, string WingetId, string DisplayName, string Category)> Search(string searchTerm)
    {
        // A null or blank term returns an empty array instead of matching everything, because
        // string.Contains with an empty term is true for every entry. This check also keeps a null
        // term away from the Contains calls below.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return Array.Empty<(string, string, string, string)>();

        // An entry matches if the term appears anywhere in its alias key, display name or WinGet
        // ID, ignoring case. For "node", the keys "Node", "NodeJS" and "Node.js" all match but
        // share OpenJS.NodeJS.LTS, so DistinctBy returns a single row. Matching on the ID widens
        // results: "microsoft" finds OneDrive only through Microsoft.OneDrive, since neither its
        // key nor its display name contains the word.
        return Packages
            .Where(p => p.Key.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                        p.Value.DisplayName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                        p.Value.WingetId.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            .Select(p => (p.Key, p.Value.WingetId, p.Value.DisplayName, p.Value.Category))
            .DistinctBy(p => p.WingetId);
    }
}
