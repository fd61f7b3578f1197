/*
 * Saves a set of device sessions to disk as a project and loads them back. A project is an
 * INI-style .ivp file whose devNames key lists one subfolder per device. Each subfolder holds a
 * device INI and JSON files for parameter values, fault records, modification records and
 * frequently modified codes; Oscilloscope and CurveAcquisition folders hold channel layouts.
 * Saving walks the live sessions in manager order, while opening removes every session and
 * recreates offline sessions from the stored files. Four dictionaries keyed by session id cache
 * records between saves, and a shared recent.ini keeps up to ten recent project paths, newest
 * first.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;

namespace Inverter.Project.Projects;

public sealed class InverterProjectStorageService
{
    /// <summary>
    /// Every save path is forced to end in this extension by ResolveProjectFilePath, and
    /// FindLatestProjectFilePath searches for it.
    /// </summary>
    private const string ProjectExtension = ".ivp";
    /// <summary>
    /// These four names appear in every device folder, and DeleteStaleDeviceDirectories uses them
    /// to recognise a folder as device data before it deletes that folder.
    /// </summary>
    private const string ParameterFileName = "parameters.json";
    private const string FaultRecordFileName = "fault_records.json";
    private const string ModificationRecordFileName = "modification_records.json";
    private const string FrequentModificationFileName = "frequent_modified_function_codes.json";
    /// <summary>
    /// This file sits directly under DefaultProjectsDirectory, so all projects share it; it does
    /// not go inside any one project folder.
    /// </summary>
    private const string RecentProjectsFileName = "recent.ini";
    private const string OscilloscopeDirectoryName = "Oscilloscope";
    private const string CurveAcquisitionDirectoryName = "CurveAcquisition";
    private const string OscilloscopeSettingsFileName = "osci.ini";
    /// <summary>
    /// Both channel files use one file name but sit in different folders (Oscilloscope and
    /// CurveAcquisition), so the two layouts never overwrite each other.
    /// </summary>
    private const string OscilloscopeChannelsFileName = "channels.json";
    private const string CurveAcquisitionChannelsFileName = "channels.json";
    /// <summary>
    /// This is written into the project INI on save and restored from it on open. NewProject and
    /// CloseProject reset the current version to it.
    /// </summary>
    public const string DefaultSoftwareVersion = "1.0.1";

    private readonly IDeviceSessionManager _sessions;
    private readonly IParameterCatalogFactory _catalogFactory;
    /// <summary>
    /// Keys are session ids, matched case-insensitively. Each list holds trimmed, distinct function
    /// codes.
    /// </summary>
    private readonly Dictionary<string, List<string>> _attentionFunctionCodesBySession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Between saves, these record caches hold the only copy of fault, modification and
    /// frequent-modification records. They are filled from JSON on open and written back per
    /// session on save, and SaveProject prunes entries whose session no longer exists.
    /// </summary>
    private readonly Dictionary<string, List<InverterProjectFaultRecordValue>> _faultRecordsBySession = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<InverterProjectParameterModificationRecordValue>> _modificationRecordsBySession = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<InverterProjectFrequentModificationValue>> _frequentModificationRecordsBySession = new(StringComparer.OrdinalIgnoreCase);
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// A project starts with a time-stamped temporary name, so an unsaved project still has a name
    /// from which to build a default save path.
    /// </summary>
    private string _currentProjectName = CreateDefaultProjectName();
    private string _currentSoftwareVersion = DefaultSoftwareVersion;

    public InverterProjectStorageService(IDeviceSessionManager sessions, IParameterCatalogFactory catalogFactory)
    {
        _sessions = sessions;
        _catalogFactory = catalogFactory;
    }

    /// <summary>
    /// Null until a project is saved or opened, and again after CloseProject. While it is null,
    /// saves go to the default path built from CurrentProjectName.
    /// </summary>
    public string? CurrentProjectFilePath { get; private set; }
    public string CurrentProjectName => _currentProjectName;
    public string CurrentSoftwareVersion => _currentSoftwareVersion;
    /// <summary>
    /// Reading this property, or RecentProjectFilePaths, goes through ReadRecentProjectFilePaths,
    /// which rewrites recent.ini when listed files no longer exist.
    /// </summary>
    public string? LastProjectFilePath => ReadLastProjectFilePath();
    /// <summary>
    /// Raised by TrySetAttentionFunctionCodes and TryClearParameterModificationRecords with the
    /// affected session id, only after their save succeeds; it is not raised when the save throws.
    /// </summary>
    public event EventHandler<ParameterModificationRecordsChangedEventArgs>? ParameterModificationRecordsChanged;
    public IReadOnlyList<string> RecentProjectFilePaths => ReadRecentProjectFilePaths();

    /// <summary>
    /// Writes an empty list, which also blanks lastProject, rather than deleting recent.ini.
    /// </summary>
    public void ClearRecentProjectRecords()
    {
        WriteRecentProjectFile(Array.Empty<string>());
    }

    /// <summary>
    /// Paths are matched case-insensitively, and a null or blank path leaves the file untouched.
    /// </summary>
    public void RemoveRecentProjectRecord(string? projectFilePath)
    {
        if (string.IsNullOrWhiteSpace(projectFilePath))
        {
            return;
        }

        // The read already drops paths whose files are missing, so this rewrite prunes those as
        // well.
        WriteRecentProjectFile(ReadRecentProjectFilePaths()
            .Where(path => !string.Equals(path, projectFilePath, StringComparison.OrdinalIgnoreCase))
            .ToArray());
    }

    /// <summary>
    /// Projects live under the first ancestor folder named bin, found by
    /// ResolveApplicationBinDirectory. For example, a base directory of .../bin/Debug/app gives
    /// .../bin/Projects.
    /// </summary>
    public static string DefaultProjectsDirectory => Path.Combine(ResolveApplicationBinDirectory(), "Projects");

    public static string CreateDefaultProjectFilePath()
    {
        return CreateProjectFilePath(CreateDefaultProjectName());
    }

    public static string CreateProjectFilePath(string projectName)
    {
        var safeProjectName = SanitizeFileName(projectName);
        return Path.Combine(DefaultProjectsDirectory, safeProjectName, safeProjectName + ProjectExtension);
    }

    /// <summary>
    /// The name has minute resolution, so two defaults created in the same minute get the same name
    /// and therefore the same default path.
    /// </summary>
    public static string CreateDefaultProjectName()
    {
        return "tempProject_" + DateTime.Now.ToString("yyyyMMddHHmm");
    }

    /// <summary>
    /// Removes all sessions and the attention and fault caches. The modification and
    /// frequent-modification caches are left alone here; the next SaveProject prunes them once
    /// their sessions are gone. A blank path leaves the project unsaved, so the first save falls
    /// back to the default path.
    /// </summary>
    public void NewProject(string? projectName = null, string? projectFilePath = null)
    {
        ClearSessions();
        _attentionFunctionCodesBySession.Clear();
        _faultRecordsBySession.Clear();
        CurrentProjectFilePath = string.IsNullOrWhiteSpace(projectFilePath) ? null : projectFilePath;
        // A blank name falls back to a fresh time-stamped name; otherwise the given name is used
        // with surrounding spaces removed.
        _currentProjectName = string.IsNullOrWhiteSpace(projectName) ? CreateDefaultProjectName() : projectName.Trim();
        _currentSoftwareVersion = DefaultSoftwareVersion;
    }

    /// <summary>
    /// Performs the same reset as NewProject, but always returns to an unsaved project with a new
    /// default name.
    /// </summary>
    public void CloseProject()
    {
        ClearSessions();
        _attentionFunctionCodesBySession.Clear();
        _faultRecordsBySession.Clear();
        CurrentProjectFilePath = null;
        _currentProjectName = CreateDefaultProjectName();
        _currentSoftwareVersion = DefaultSoftwareVersion;
    }

    /// <summary>
    /// Writes the whole project from the live sessions: one folder per session, then cache pruning
    /// and stale-folder deletion, and finally the project INI and oscilloscope settings. Any IO
    /// failure throws and leaves the files partly written. The Try* callers catch the exception and
    /// turn it into an error message.
    /// </summary>
    public string SaveProject(string? projectFilePath = null)
    {
        // Uses the explicit path if given, else the current path, else the default path built from
        // the current name. The result always ends in .ivp and sits in a folder named after the
        // project.
        var resolvedPath = ResolveProjectFilePath(projectFilePath);
        var projectDirectory = Path.GetDirectoryName(resolvedPath)
            ?? throw new InvalidOperationException("工程文件路径无效。");
        Directory.CreateDirectory(projectDirectory);

        // Collects the folder names used by this save. Duplicate display names then get distinct
        // folders, and DeleteStaleDeviceDirectories knows which folders to keep.
        var usedDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var devices = new List<InverterProjectDeviceIndex>();

        // The session order here fixes the devNames order in the project INI.
        // TryGetSavedActualValues relies on that order to tell same-named devices apart.
        foreach (var session in _sessions.Sessions)
        {
            // For example, three sessions all named "Drive" get the folders Drive, Drive-2 and
            // Drive-3.
            var deviceDirectoryName = CreateUniqueDirectoryName(session.DisplayName, usedDirectoryNames);
            devices.Add(new InverterProjectDeviceIndex
            {
                DisplayName = session.DisplayName,
                DirectoryName = deviceDirectoryName
            });

            var deviceDirectory = Path.Combine(projectDirectory, deviceDirectoryName);
            Directory.CreateDirectory(deviceDirectory);

            // The device INI is named after its folder; that is how OpenProject and
            // DeleteStaleDeviceDirectories find it.
            WriteDeviceIni(Path.Combine(deviceDirectory, deviceDirectoryName + ".ini"), session);
            WriteJson(Path.Combine(deviceDirectory, ParameterFileName), BuildParameterDocument(session));
            WriteJson(Path.Combine(deviceDirectory, FaultRecordFileName), BuildFaultRecordDocument(session));
            WriteJson(Path.Combine(deviceDirectory, ModificationRecordFileName), BuildModificationRecordDocument(session));
            WriteJson(Path.Combine(deviceDirectory, FrequentModificationFileName), BuildFrequentModificationDocument(session));
        }

        // Pruning runs after the writes, so only records of sessions still in the manager stay in
        // memory.
        RemoveStaleFaultRecordCaches(_sessions.Sessions.Select(session => session.SessionId));
        RemoveStaleModificationRecordCaches(_sessions.Sessions.Select(session => session.SessionId));
        RemoveStaleFrequentModificationCaches(_sessions.Sessions.Select(session => session.SessionId));
        // Runs after every device folder of this save is written, so only folders left by earlier
        // saves whose device is gone get deleted.
        DeleteStaleDeviceDirectories(projectDirectory, usedDirectoryNames);
        // Written after the device folders, so devNames lists exactly the folders just written.
        WriteProjectIni(resolvedPath, devices, projectDirectory);
        WriteOscilloscopeSettingsIni(projectDirectory);
        // The stored path and name follow the normalized path, which may differ from what the
        // caller passed, for example by an added .ivp or an added project folder.
        CurrentProjectFilePath = resolvedPath;
        _currentProjectName = Path.GetFileNameWithoutExtension(resolvedPath);
        RememberLastProject(resolvedPath);
        return resolvedPath;
    }

    /// <summary>
    /// Finds the parameter values saved on disk for a live session by matching it to a saved device
    /// folder by display name. Returns false with an empty dictionary when the project was never
    /// saved, its file is gone, the session is unknown, or no matching folder or parameter file
    /// exists.
    /// </summary>
    public bool TryGetSavedActualValues(
        string? sessionId,
        out IReadOnlyDictionary<string, long> actualValues)
    {
        actualValues = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(CurrentProjectFilePath)
            || !File.Exists(CurrentProjectFilePath))
        {
            return false;
        }

        var session = _sessions.GetSession(sessionId);
        if (session is null)
        {
            return false;
        }

        // Counts the sessions before this one that share its display name. Saved folders are
        // listed in the same order, so the n-th session named "Drive" pairs with the n-th folder
        // whose aliasName is "Drive".
        var sameNameIndex = 0;
        var sessionFound = false;
        foreach (var candidate in _sessions.Sessions)
        {
            if (string.Equals(candidate.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                sessionFound = true;
                break;
            }

            if (string.Equals(candidate.DisplayName, session.DisplayName, StringComparison.OrdinalIgnoreCase))
            {
                sameNameIndex++;
            }
        }

        if (!sessionFound)
        {
            return false;
        }

        var projectIni = ReadIni(CurrentProjectFilePath);
        var projectDirectory = Path.GetDirectoryName(CurrentProjectFilePath);
        if (string.IsNullOrWhiteSpace(projectDirectory))
        {
            return false;
        }

        // devNames holds folder names joined by '/'. Sanitized folder names cannot contain '/', so
        // the split is unambiguous.
        var deviceDirectoryNames = GetValue(projectIni, "Project", "devNames", "")
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var directoryName in deviceDirectoryNames)
        {
            var deviceDirectory = Path.Combine(projectDirectory, directoryName);
            var deviceIniPath = Path.Combine(deviceDirectory, directoryName + ".ini");
            if (!File.Exists(deviceIniPath))
            {
                continue;
            }

            var deviceIni = ReadIni(deviceIniPath);
            // Falls back to the folder name when the device INI has no aliasName.
            var aliasName = GetValue(deviceIni, "Device", "aliasName", directoryName);
            if (!string.Equals(aliasName, session.DisplayName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Skips earlier same-named folders. For example, with sameNameIndex 1, the first
            // matching folder is skipped and the second one is used.
            if (sameNameIndex > 0)
            {
                sameNameIndex--;
                continue;
            }

            // Only the matched folder is read. A missing parameter file there ends the search with
            // false rather than moving on to later folders.
            var parameterDocument = TryReadJson<InverterProjectParameterDocument>(Path.Combine(deviceDirectory, ParameterFileName));
            if (parameterDocument is null)
            {
                return false;
            }

            var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Blank keys are dropped, and a repeated key keeps its last value.
            foreach (var value in parameterDocument.ActualValues)
            {
                if (!string.IsNullOrWhiteSpace(value.Key))
                {
                    values[value.Key] = value.Value;
                }
            }

            actualValues = values;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Saves to the current or default path and reports failure through errorMessage instead of
    /// throwing.
    /// </summary>
    public bool TryAutoSave(out string? projectFilePath, out string? errorMessage)
    {
        projectFilePath = null;
        errorMessage = null;
        try
        {
            projectFilePath = SaveProject(null);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads the current project's oscilloscope channel layout, sorted by Order. An unsaved project
    /// or a missing file gives an empty list, while malformed JSON still throws from the
    /// deserializer.
    /// </summary>
    public IReadOnlyList<InverterProjectOscilloscopeChannel> LoadOscilloscopeChannels()
    {
        var projectDirectory = GetCurrentProjectDirectory();
        if (projectDirectory is null)
        {
            return Array.Empty<InverterProjectOscilloscopeChannel>();
        }

        var document = TryReadJson<InverterProjectOscilloscopeChannelDocument>(GetOscilloscopeChannelsFilePath(projectDirectory));
        return document?.Channels.OrderBy(channel => channel.Order).ToList()
            ?? new List<InverterProjectOscilloscopeChannel>();
    }

    /// <summary>
    /// Saves the oscilloscope channels sorted by Order. If the project was never saved,
    /// EnsureCurrentProjectDirectory first saves the whole project, which needs at least one
    /// session. osci.ini is rewritten as well, which also creates the Records subfolder.
    /// </summary>
    public bool TrySaveOscilloscopeChannels(
        IEnumerable<InverterProjectOscilloscopeChannel> channels,
        out string? channelsFilePath,
        out string? errorMessage)
    {
        channelsFilePath = null;
        errorMessage = null;
        try
        {
            var projectDirectory = EnsureCurrentProjectDirectory();
            WriteOscilloscopeSettingsIni(projectDirectory);
            channelsFilePath = GetOscilloscopeChannelsFilePath(projectDirectory);
            WriteJson(channelsFilePath, new InverterProjectOscilloscopeChannelDocument
            {
                SavedAt = DateTime.Now,
                Channels = channels.OrderBy(channel => channel.Order).ToList()
            });
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Works like LoadOscilloscopeChannels but reads from the CurveAcquisition folder.
    /// </summary>
    public IReadOnlyList<InverterProjectOscilloscopeChannel> LoadCurveAcquisitionChannels()
    {
        var projectDirectory = GetCurrentProjectDirectory();
        if (projectDirectory is null)
        {
            return Array.Empty<InverterProjectOscilloscopeChannel>();
        }

        var document = TryReadJson<InverterProjectOscilloscopeChannelDocument>(GetCurveAcquisitionChannelsFilePath(projectDirectory));
        return document?.Channels.OrderBy(channel => channel.Order).ToList()
            ?? new List<InverterProjectOscilloscopeChannel>();
    }

    /// <summary>
    /// Works like the oscilloscope save but writes into the CurveAcquisition folder and leaves
    /// osci.ini untouched.
    /// </summary>
    public bool TrySaveCurveAcquisitionChannels(
        IEnumerable<InverterProjectOscilloscopeChannel> channels,
        out string? channelsFilePath,
        out string? errorMessage)
    {
        channelsFilePath = null;
        errorMessage = null;
        try
        {
            var projectDirectory = EnsureCurrentProjectDirectory();
            channelsFilePath = GetCurveAcquisitionChannelsFilePath(projectDirectory);
            WriteJson(channelsFilePath, new InverterProjectOscilloscopeChannelDocument
            {
                SavedAt = DateTime.Now,
                Channels = channels.OrderBy(channel => channel.Order).ToList()
            });
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns a copy of the cached codes, so callers cannot change the cache through the result.
    /// An unknown or blank session id gives an empty list.
    /// </summary>
    public IReadOnlyList<string> GetAttentionFunctionCodes(string? sessionId)
    {
        var session = string.IsNullOrWhiteSpace(sessionId) ? null : _sessions.GetSession(sessionId);
        return session is null ? Array.Empty<string>() : GetAttentionFunctionCodes(session);
    }

    /// <summary>
    /// The cache is replaced before saving. If the save throws, the new codes stay in memory and
    /// are written by the next successful save.
    /// </summary>
    public bool TrySetAttentionFunctionCodes(string? sessionId, IEnumerable<string> keys, out string? errorMessage)
    {
        errorMessage = null;
        var session = string.IsNullOrWhiteSpace(sessionId) ? null : _sessions.GetSession(sessionId);
        if (session is null)
        {
            errorMessage = "未找到要保存关注功能码的设备。";
            return false;
        }

        SetAttentionFunctionCodes(session, keys);
        try
        {
            SaveProject(null);
            ParameterModificationRecordsChanged?.Invoke(
                this,
                new ParameterModificationRecordsChangedEventArgs(session.SessionId));
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns clones of the records, so a caller's edits do not reach the cache until passed back
    /// through TrySetFaultRecords.
    /// </summary>
    public IReadOnlyList<InverterProjectFaultRecordValue> GetFaultRecords(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Array.Empty<InverterProjectFaultRecordValue>();
        }

        return _faultRecordsBySession.TryGetValue(sessionId, out var records)
            ? records.Select(CloneFaultRecord).ToArray()
            : Array.Empty<InverterProjectFaultRecordValue>();
    }

    public bool TrySetFaultRecords(string? sessionId, IEnumerable<InverterProjectFaultRecordValue> records, out string? errorMessage)
    {
        errorMessage = null;
        var session = string.IsNullOrWhiteSpace(sessionId) ? null : _sessions.GetSession(sessionId);
        if (session is null)
        {
            errorMessage = "未找到要保存故障记录的设备。";
            return false;
        }

        // Replaces all fault records of the session with clones of the given ones, then saves the
        // whole project.
        _faultRecordsBySession[session.SessionId] = records.Select(CloneFaultRecord).ToList();
        try
        {
            SaveProject(null);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Records come back in the cache's order, which is the parameter key order of
    /// ParameterKeyComparer.
    /// </summary>
    public IReadOnlyList<InverterProjectParameterModificationRecordValue> GetParameterModificationRecords(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Array.Empty<InverterProjectParameterModificationRecordValue>();
        }

        return _modificationRecordsBySession.TryGetValue(sessionId, out var records)
            ? records.Select(CloneModificationRecord).ToArray()
            : Array.Empty<InverterProjectParameterModificationRecordValue>();
    }

    /// <summary>
    /// Adds the record, or replaces the one with the same function code (case-insensitive), then
    /// saves. A record without a function code is rejected before the cache is touched.
    /// </summary>
    public bool TryUpsertParameterModificationRecord(
        string? sessionId,
        InverterProjectParameterModificationRecordValue record,
        out string? errorMessage)
    {
        errorMessage = null;
        var session = string.IsNullOrWhiteSpace(sessionId) ? null : _sessions.GetSession(sessionId);
        if (session is null)
        {
            errorMessage = "未找到要保存修改记录的设备。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(record.FunctionCode))
        {
            errorMessage = "修改记录缺少功能码。";
            return false;
        }

        UpsertModificationRecord(session, record);
        try
        {
            SaveProject(null);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Removing the cache entry makes the next save write an empty record list for this session.
    /// </summary>
    public bool TryClearParameterModificationRecords(string? sessionId, out string? errorMessage)
    {
        errorMessage = null;
        var session = string.IsNullOrWhiteSpace(sessionId) ? null : _sessions.GetSession(sessionId);
        if (session is null)
        {
            errorMessage = "未找到要清除修改记录的设备。";
            return false;
        }

        _modificationRecordsBySession.Remove(session.SessionId);
        try
        {
            SaveProject(null);
            ParameterModificationRecordsChanged?.Invoke(
                this,
                new ParameterModificationRecordsChangedEventArgs(session.SessionId));
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Records come back in the cache's order: highest count first, with ties in parameter key
    /// order.
    /// </summary>
    public IReadOnlyList<InverterProjectFrequentModificationValue> GetFrequentModificationRecords(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Array.Empty<InverterProjectFrequentModificationValue>();
        }

        return _frequentModificationRecordsBySession.TryGetValue(sessionId, out var records)
            ? records.Select(CloneFrequentModificationRecord).ToArray()
            : Array.Empty<InverterProjectFrequentModificationValue>();
    }

    /// <summary>
    /// Adds one to the count of the function code, or starts it at 1, and stamps the given date
    /// text; then saves the whole project.
    /// </summary>
    public bool TryIncrementFrequentModificationRecord(
        string? sessionId,
        string? functionCode,
        string? modifiedDateText,
        out string? errorMessage)
    {
        errorMessage = null;
        var session = string.IsNullOrWhiteSpace(sessionId) ? null : _sessions.GetSession(sessionId);
        if (session is null)
        {
            errorMessage = "未找到要保存常修改功能码的设备。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(functionCode))
        {
            errorMessage = "常修改功能码缺少功能码。";
            return false;
        }

        // The null-forgiving operator holds because the blank check above has already returned for
        // null.
        IncrementFrequentModificationRecord(session, functionCode!, modifiedDateText);
        try
        {
            SaveProject(null);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Picks the first recent path that still exists; otherwise it takes the newest .ivp under the
    /// projects directory by last write time, searching all subfolders. Returns false without error
    /// text when no project file is found.
    /// </summary>
    public bool TryOpenLastProject(out string? projectFilePath, out string? errorMessage)
    {
        projectFilePath = ReadRecentProjectFilePaths().FirstOrDefault(File.Exists)
            ?? FindLatestProjectFilePath();
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(projectFilePath) || !File.Exists(projectFilePath))
        {
            return false;
        }

        try
        {
            OpenProject(projectFilePath);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Replaces every current session with offline sessions rebuilt from the project's device
    /// folders. It then restores the caches, selects a current session and records the project as
    /// most recent. Folders listed in devNames whose device INI is missing are skipped.
    /// </summary>
    public string OpenProject(string projectFilePath)
    {
        if (string.IsNullOrWhiteSpace(projectFilePath) || !File.Exists(projectFilePath))
        {
            throw new FileNotFoundException("工程文件不存在。", projectFilePath);
        }

        // The project file is read before sessions are cleared, so a missing or unreadable file
        // throws without touching the current sessions.
        var projectIni = ReadIni(projectFilePath);
        var projectDirectory = Path.GetDirectoryName(projectFilePath)
            ?? throw new InvalidOperationException("工程文件路径无效。");
        var deviceDirectoryNames = GetValue(projectIni, "Project", "devNames", "")
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var currentDeviceName = GetValue(projectIni, "Project", "currentDeviceName", "");

        ClearSessions();
        _attentionFunctionCodesBySession.Clear();
        _faultRecordsBySession.Clear();

        foreach (var directoryName in deviceDirectoryNames)
        {
            var deviceDirectory = Path.Combine(projectDirectory, directoryName);
            var deviceIniPath = Path.Combine(deviceDirectory, directoryName + ".ini");
            if (!File.Exists(deviceIniPath))
            {
                continue;
            }

            var deviceSnapshot = ReadDeviceIni(deviceIniPath);
            var deviceDocument = deviceSnapshot.DeviceDocument;
            // Each JSON file is optional, and a missing one gives an empty document. A malformed
            // one throws from the deserializer.
            var parameterDocument = TryReadJson<InverterProjectParameterDocument>(Path.Combine(deviceDirectory, ParameterFileName))
                ?? new InverterProjectParameterDocument();
            var faultRecordDocument = TryReadJson<InverterProjectFaultRecordDocument>(Path.Combine(deviceDirectory, FaultRecordFileName))
                ?? new InverterProjectFaultRecordDocument();
            var modificationRecordDocument = TryReadJson<InverterProjectParameterModificationRecordDocument>(Path.Combine(deviceDirectory, ModificationRecordFileName))
                ?? new InverterProjectParameterModificationRecordDocument();
            var frequentModificationDocument = TryReadJson<InverterProjectFrequentModificationDocument>(Path.Combine(deviceDirectory, FrequentModificationFileName))
                ?? new InverterProjectFrequentModificationDocument();
            var catalog = CreateCatalog(deviceDocument);
            // The offline snapshot carries the stored actual values, so the recreated session
            // starts with the last values that were read successfully.
            var offlineSnapshot = new OfflineParameterSnapshot(
                deviceDocument.DisplayName,
                parameterDocument.ActualValues
                    .Select(value => new ParameterValue(value.Key, value.Value))
                    .ToArray());
            var session = _sessions.CreateOfflineSession(
                deviceDocument.DisplayName,
                deviceDocument.ConfiguredProfile,
                catalog,
                deviceSnapshot.ActualDeviceIdentity,
                offlineSnapshot);

            // Pending values are restored only for serial-port devices, matching
            // BuildParameterDocument, which saves them only for those.
            if (deviceDocument.ConfiguredProfile.Kind == ConnectionKind.SerialPort)
            {
                foreach (var pendingValue in parameterDocument.PendingValues)
                {
                    session.Runtime.StageValue(pendingValue.Key, pendingValue.Value);
                }
            }

            // Caches are keyed by the SessionId the manager gave the new session, not by the UUID
            // stored in the device INI.
            SetAttentionFunctionCodes(session, deviceDocument.AttentionFunctionCodes);
            SetFaultRecords(session, faultRecordDocument.Records);
            SetModificationRecords(session, modificationRecordDocument.Records);
            SetFrequentModificationRecords(session, frequentModificationDocument.Records);
        }

        // A stored device name selects the first session with that display name. With no stored
        // name the first session is used, and a stored name that matches no session selects
        // nothing.
        var selectedSession = string.IsNullOrWhiteSpace(currentDeviceName)
            ? _sessions.Sessions.FirstOrDefault()
            : _sessions.Sessions.FirstOrDefault(session => string.Equals(session.DisplayName, currentDeviceName, StringComparison.OrdinalIgnoreCase));
        if (selectedSession is not null)
        {
            _sessions.SetCurrentSession(selectedSession.SessionId);
        }

        CurrentProjectFilePath = projectFilePath;
        // The project name falls back to the file name when the INI has no projectName.
        _currentProjectName = GetValue(projectIni, "Project", "projectName", Path.GetFileNameWithoutExtension(projectFilePath));
        _currentSoftwareVersion = GetValue(projectIni, "Project", "softwareVersion", DefaultSoftwareVersion);
        RememberLastProject(projectFilePath);
        return projectFilePath;
    }

    private string ResolveProjectFilePath(string? projectFilePath)
    {
        var path = string.IsNullOrWhiteSpace(projectFilePath) ? CurrentProjectFilePath : projectFilePath;
        path = string.IsNullOrWhiteSpace(path) ? CreateProjectFilePath(_currentProjectName) : path;
        path = Path.GetExtension(path).Equals(ProjectExtension, StringComparison.OrdinalIgnoreCase)
            ? path
            : path + ProjectExtension;
        return NormalizeProjectFilePath(path);
    }

    /// <summary>
    /// Puts the file in a folder named after its sanitized name, compared case-insensitively. For
    /// example, Projects/Foo.ivp becomes Projects/Foo/Foo.ivp, while Projects/Foo/Foo.ivp stays as
    /// it is. A path with no directory part falls back to DefaultProjectsDirectory.
    /// </summary>
    private static string NormalizeProjectFilePath(string projectFilePath)
    {
        var safeProjectName = SanitizeFileName(Path.GetFileNameWithoutExtension(projectFilePath));
        var directory = Path.GetDirectoryName(projectFilePath) ?? DefaultProjectsDirectory;
        if (!string.Equals(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), safeProjectName, StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(directory, safeProjectName, safeProjectName + ProjectExtension);
        }

        return Path.Combine(directory, safeProjectName + ProjectExtension);
    }

    /// <summary>
    /// Recursively deletes each project subfolder that is not used by this save, is not
    /// Oscilloscope or CurveAcquisition, and contains a device INI or one of the device JSON files.
    /// Folders with none of those files are kept.
    /// </summary>
    private static void DeleteStaleDeviceDirectories(string projectDirectory, IReadOnlySet<string> activeDeviceDirectoryNames)
    {
        if (!Directory.Exists(projectDirectory))
        {
            return;
        }

        foreach (var directory in Directory.EnumerateDirectories(projectDirectory))
        {
            var directoryName = Path.GetFileName(directory);
            if (string.IsNullOrWhiteSpace(directoryName)
                || activeDeviceDirectoryNames.Contains(directoryName)
                || string.Equals(directoryName, OscilloscopeDirectoryName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(directoryName, CurveAcquisitionDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (File.Exists(Path.Combine(directory, directoryName + ".ini"))
                || File.Exists(Path.Combine(directory, ParameterFileName))
                || File.Exists(Path.Combine(directory, FaultRecordFileName))
                || File.Exists(Path.Combine(directory, ModificationRecordFileName))
                || File.Exists(Path.Combine(directory, FrequentModificationFileName)))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    /// <summary>
    /// The Osci section repeats the defaults of osci.ini. devNames lists the device folders in
    /// session order joined by '/', and currentDeviceName stores the current session's display name
    /// so OpenProject can select it again.
    /// </summary>
    private void WriteProjectIni(string projectFilePath, IReadOnlyList<InverterProjectDeviceIndex> devices, string projectDirectory)
    {
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Osci"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["autoSave"] = "true",
                ["savePath"] = NormalizeIniPath(projectDirectory),
                ["cursorValueVisable"] = "true",
                ["fileCount"] = "100",
                ["trigStopTime"] = "1",
                ["timeZone"] = "\\n"
            },
            ["Project"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["configurationUIPath"] = string.Empty,
                ["projectName"] = Path.GetFileNameWithoutExtension(projectFilePath),
                ["softwareVersion"] = _currentSoftwareVersion,
                ["devNames"] = string.Join('/', devices.Select(device => device.DirectoryName)),
                ["productType"] = "0",
                ["channelComboCfg"] = string.Empty,
                ["deviceHostIp"] = string.Empty,
                ["currentDeviceName"] = _sessions.CurrentSession?.DisplayName ?? string.Empty,
                ["savedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            }
        };

        WriteIni(projectFilePath, ini);
    }

    /// <summary>
    /// Writes the configured connection, the catalog descriptor fields and the identity the device
    /// actually reported, with actualCatalogId falling back to the session's catalog id. Endpoint
    /// is stored under both endpoint and comName, and the protocol under both commuProtocol and
    /// commuName; ReadDeviceIni reads endpoint first, with comName as fallback.
    /// </summary>
    private void WriteDeviceIni(string deviceFilePath, IDeviceSession session)
    {
        // The descriptor is null when the catalog id is not among the factory's available
        // catalogs; the descriptor keys are then written empty.
        var descriptor = ResolveCatalogDescriptor(session.Catalog.CatalogId);
        var profile = session.ConfiguredProfile;
        var serial = profile.SerialPort;
        var actualIdentity = session.DeviceIdentity;
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Device"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["UUID"] = session.SessionId,
                ["deviceID"] = session.Catalog.CatalogId,
                ["aliasName"] = session.DisplayName,
                ["devName"] = descriptor?.Series ?? string.Empty,
                ["powerSegment"] = descriptor?.PowerSegment ?? string.Empty,
                ["version"] = descriptor?.FirmwareVersion ?? string.Empty,
                ["catalogId"] = session.Catalog.CatalogId,
                ["libraryFilePath"] = descriptor?.LibraryFilePath ?? string.Empty,
                ["actualSeries"] = actualIdentity.Series,
                ["actualModelName"] = actualIdentity.ModelName,
                ["actualFirmwareVersion"] = actualIdentity.FirmwareVersion,
                ["actualCatalogId"] = string.IsNullOrWhiteSpace(actualIdentity.CatalogId) ? session.Catalog.CatalogId : actualIdentity.CatalogId!,
                ["commuKind"] = profile.Kind.ToString(),
                ["commuProtocol"] = profile.Protocol.ToString(),
                ["commuName"] = profile.Protocol.ToString(),
                ["remoteID"] = profile.StationAddress.ToString(),
                ["endpoint"] = profile.Endpoint,
                ["comName"] = profile.Endpoint,
                ["baudRate"] = serial.BaudRate.ToString(),
                ["parityBit"] = serial.Parity.ToString(),
                ["dataLen"] = serial.DataBits.ToString(),
                ["stopBit"] = serial.StopBits.ToString(),
                ["readTimeout"] = serial.ReadTimeoutMilliseconds.ToString(),
                ["writeTimeout"] = serial.WriteTimeoutMilliseconds.ToString(),
                ["retryCount"] = profile.RetryCount.ToString()
            },
            ["Attention"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["functionCodes"] = string.Join('/', GetAttentionFunctionCodes(session))
            },
            ["Osci"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["osciAddr"] = string.Empty,
                ["osciUpperVal"] = string.Empty,
                ["osciLowerVal"] = string.Empty,
                ["osciUpperTVal"] = string.Empty,
                ["osciLowerTVal"] = string.Empty,
                ["osciColor"] = string.Empty,
                ["osciBTrig"] = string.Empty,
                ["osciLineWidth"] = string.Empty,
                ["osciLineStyle"] = string.Empty,
                ["osciSymbol"] = string.Empty,
                ["osciHex"] = string.Empty,
                ["osciChannelNameAlis"] = string.Empty
            }
        };

        WriteIni(deviceFilePath, ini);
    }

    /// <summary>
    /// Creates Oscilloscope/Records under the project and writes osci.ini there, with paths using
    /// forward slashes.
    /// </summary>
    private void WriteOscilloscopeSettingsIni(string projectDirectory)
    {
        var oscilloscopeDirectory = GetOscilloscopeDirectory(projectDirectory);
        var recordsDirectory = Path.Combine(oscilloscopeDirectory, "Records");
        Directory.CreateDirectory(recordsDirectory);
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Osci"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["autoSave"] = "true",
                ["savePath"] = NormalizeIniPath(projectDirectory),
                ["recordsPath"] = NormalizeIniPath(recordsDirectory),
                ["cursorValueVisable"] = "true",
                ["fileCount"] = "100",
                ["trigStopTime"] = "1",
                ["timeZone"] = "\\n"
            }
        };

        WriteIni(Path.Combine(oscilloscopeDirectory, OscilloscopeSettingsFileName), ini);
    }

    /// <summary>
    /// Rebuilds a device document and its actual identity from a device INI, using defaults for
    /// missing or unparsable keys. The defaults are the SerialPortOptions.LegacyInverterDefaults
    /// serial settings, serial-port kind, Modbus RTU, station address 1 and 3 retries.
    /// </summary>
    private StoredDeviceProjectSnapshot ReadDeviceIni(string deviceFilePath)
    {
        var ini = ReadIni(deviceFilePath);
        // Without aliasName the INI file name is used, which is the same as the device folder
        // name.
        var aliasName = GetValue(ini, "Device", "aliasName", Path.GetFileNameWithoutExtension(deviceFilePath));
        var serialPort = new SerialPortOptions
        {
            BaudRate = GetIntValue(ini, "Device", "baudRate", SerialPortOptions.LegacyInverterDefaults.BaudRate),
            DataBits = GetIntValue(ini, "Device", "dataLen", SerialPortOptions.LegacyInverterDefaults.DataBits),
            Parity = GetEnumValue(ini, "Device", "parityBit", SerialPortOptions.LegacyInverterDefaults.Parity),
            StopBits = GetEnumValue(ini, "Device", "stopBit", SerialPortOptions.LegacyInverterDefaults.StopBits),
            ReadTimeoutMilliseconds = GetIntValue(ini, "Device", "readTimeout", SerialPortOptions.LegacyInverterDefaults.ReadTimeoutMilliseconds),
            WriteTimeoutMilliseconds = GetIntValue(ini, "Device", "writeTimeout", SerialPortOptions.LegacyInverterDefaults.WriteTimeoutMilliseconds)
        };
        var profile = new ConnectionProfile
        {
            Name = aliasName,
            Kind = GetEnumValue(ini, "Device", "commuKind", ConnectionKind.SerialPort),
            Protocol = GetEnumValue(ini, "Device", "commuProtocol", DeviceProtocolKind.ModbusRtu),
            Endpoint = GetValue(ini, "Device", "endpoint", GetValue(ini, "Device", "comName", "")),
            StationAddress = GetIntValue(ini, "Device", "remoteID", 1),
            SerialPort = serialPort,
            RetryCount = GetIntValue(ini, "Device", "retryCount", 3)
        };
        // Prefers the descriptor from the factory's catalogs. If the id is unknown there, the
        // descriptor is rebuilt from the INI keys, and it is null if the INI has no catalogId.
        var descriptor = ResolveCatalogDescriptor(GetValue(ini, "Device", "catalogId", ""))
            ?? BuildDescriptorFromIni(ini);
        // Profile and ConfiguredProfile are set to the same object.
        var deviceDocument = new InverterProjectDeviceDocument
        {
            DisplayName = aliasName,
            CatalogId = GetValue(ini, "Device", "catalogId", ""),
            CatalogDescriptor = descriptor,
            Profile = profile,
            ConfiguredProfile = profile,
            AttentionFunctionCodes = ParseAttentionFunctionCodes(GetValue(ini, "Attention", "functionCodes", ""))
        };
        var actualDeviceIdentity = BuildActualDeviceIdentity(ini, deviceDocument);
        return new StoredDeviceProjectSnapshot(deviceDocument, actualDeviceIdentity);
    }

    /// <summary>
    /// Builds a descriptor from the stored devName, powerSegment, version and libraryFilePath
    /// values. Returns null when catalogId is blank, so CreateCatalog skips straight to its
    /// fallbacks.
    /// </summary>
    private ParameterCatalogDescriptor? BuildDescriptorFromIni(
        IReadOnlyDictionary<string, Dictionary<string, string>> ini)
    {
        var catalogId = GetValue(ini, "Device", "catalogId", "");
        if (string.IsNullOrWhiteSpace(catalogId))
        {
            return null;
        }

        return new ParameterCatalogDescriptor(
            GetValue(ini, "Device", "devName", ""),
            GetValue(ini, "Device", "powerSegment", ""),
            GetValue(ini, "Device", "version", ""),
            catalogId,
            GetValue(ini, "Device", "libraryFilePath", ""));
    }

    /// <summary>
    /// Each identity field falls back in turn: the catalog id to the document's catalog id, series
    /// and firmware to the descriptor, and model name to the resolved actual catalog id. A blank
    /// stored actualCatalogId also ends up as the document's id.
    /// </summary>
    private static DeviceIdentity BuildActualDeviceIdentity(
        IReadOnlyDictionary<string, Dictionary<string, string>> ini,
        InverterProjectDeviceDocument deviceDocument)
    {
        var descriptor = deviceDocument.CatalogDescriptor;
        var actualCatalogId = GetValue(ini, "Device", "actualCatalogId", deviceDocument.CatalogId);
        var actualSeries = GetValue(ini, "Device", "actualSeries", descriptor?.Series ?? string.Empty);
        var actualModelName = GetValue(ini, "Device", "actualModelName", actualCatalogId);
        var actualFirmware = GetValue(ini, "Device", "actualFirmwareVersion", descriptor?.FirmwareVersion ?? string.Empty);
        return new DeviceIdentity(
            actualSeries,
            actualModelName,
            actualFirmware,
            string.IsNullOrWhiteSpace(actualCatalogId) ? deviceDocument.CatalogId : actualCatalogId);
    }

    /// <summary>
    /// Keeps only actual values whose read succeeded, sorted by parameter key. Pending values are
    /// stored only for serial-port profiles; other kinds get an empty list.
    /// </summary>
    private InverterProjectParameterDocument BuildParameterDocument(IDeviceSession session)
    {
        return new InverterProjectParameterDocument
        {
            ActualValues = session.Runtime.ActualValues
                .Where(value => value.IsSuccess)
                .Select(value => new InverterProjectParameterValue
                {
                    Key = value.Key,
                    Value = value.Value
                })
                .OrderBy(value => value.Key, ParameterKeyComparer.Instance)
                .ToList(),
            PendingValues = session.ConfiguredProfile.Kind == ConnectionKind.SerialPort
                ? session.Runtime.PendingValues
                    .Select(value => new InverterProjectParameterValue
                    {
                        Key = value.Key,
                        Value = value.Value
                    })
                    .OrderBy(value => value.Key, ParameterKeyComparer.Instance)
                    .ToList()
                : new List<InverterProjectParameterValue>()
        };
    }

    /// <summary>
    /// Each document builder copies the cached records, so the serializer works on separate
    /// objects, and a session with no cache entry gets an empty list. SavedAt is the local time of
    /// the save.
    /// </summary>
    private InverterProjectFaultRecordDocument BuildFaultRecordDocument(IDeviceSession session)
    {
        return new InverterProjectFaultRecordDocument
        {
            SavedAt = DateTime.Now,
            Records = _faultRecordsBySession.TryGetValue(session.SessionId, out var records)
                ? records.Select(CloneFaultRecord).ToList()
                : new List<InverterProjectFaultRecordValue>()
        };
    }

    private InverterProjectParameterModificationRecordDocument BuildModificationRecordDocument(IDeviceSession session)
    {
        return new InverterProjectParameterModificationRecordDocument
        {
            SavedAt = DateTime.Now,
            Records = _modificationRecordsBySession.TryGetValue(session.SessionId, out var records)
                ? records.Select(CloneModificationRecord).ToList()
                : new List<InverterProjectParameterModificationRecordValue>()
        };
    }

    private InverterProjectFrequentModificationDocument BuildFrequentModificationDocument(IDeviceSession session)
    {
        return new InverterProjectFrequentModificationDocument
        {
            SavedAt = DateTime.Now,
            Records = _frequentModificationRecordsBySession.TryGetValue(session.SessionId, out var records)
                ? records.Select(CloneFrequentModificationRecord).ToList()
                : new List<InverterProjectFrequentModificationValue>()
        };
    }

    /// <summary>
    /// Each of these three prunes keeps only the keys found among the active session ids, compared
    /// case-insensitively. The keys are copied to an array first because removing entries while
    /// enumerating a dictionary's key view is not allowed.
    /// </summary>
    private void RemoveStaleFaultRecordCaches(IEnumerable<string> activeSessionIds)
    {
        var active = activeSessionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var sessionId in _faultRecordsBySession.Keys.ToArray())
        {
            if (!active.Contains(sessionId))
            {
                _faultRecordsBySession.Remove(sessionId);
            }
        }
    }

    private void RemoveStaleModificationRecordCaches(IEnumerable<string> activeSessionIds)
    {
        var active = activeSessionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var sessionId in _modificationRecordsBySession.Keys.ToArray())
        {
            if (!active.Contains(sessionId))
            {
                _modificationRecordsBySession.Remove(sessionId);
            }
        }
    }

    private void RemoveStaleFrequentModificationCaches(IEnumerable<string> activeSessionIds)
    {
        var active = activeSessionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var sessionId in _frequentModificationRecordsBySession.Keys.ToArray())
        {
            if (!active.Contains(sessionId))
            {
                _frequentModificationRecordsBySession.Remove(sessionId);
            }
        }
    }

    /// <summary>
    /// Tries the stored descriptor first. If the factory throws for it, the exception is swallowed
    /// and the catalog id is looked up among the available catalogs; when that finds nothing, the
    /// default catalog is used.
    /// </summary>
    private IParameterCatalog CreateCatalog(InverterProjectDeviceDocument deviceDocument)
    {
        if (deviceDocument.CatalogDescriptor is not null)
        {
            try
            {
                return _catalogFactory.CreateCatalog(deviceDocument.CatalogDescriptor);
            }
            catch
            {
                // Fall through to catalogId or default catalog selection.
            }
        }

        var descriptor = ResolveCatalogDescriptor(deviceDocument.CatalogId);
        return descriptor is null
            ? _catalogFactory.CreateDefaultCatalog()
            : _catalogFactory.CreateCatalog(descriptor);
    }

    /// <summary>
    /// Looks the id up among the factory's available catalogs, case-insensitively. A blank or
    /// unknown id gives null.
    /// </summary>
    private ParameterCatalogDescriptor? ResolveCatalogDescriptor(string? catalogId)
    {
        if (string.IsNullOrWhiteSpace(catalogId))
        {
            return null;
        }

        return _catalogFactory.GetAvailableCatalogs()
            .FirstOrDefault(descriptor => string.Equals(descriptor.CatalogId, catalogId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns a copy, so changes by the caller cannot reach the cached list.
    /// </summary>
    private IReadOnlyList<string> GetAttentionFunctionCodes(IDeviceSession session)
    {
        return _attentionFunctionCodesBySession.TryGetValue(session.SessionId, out var keys)
            ? keys.ToArray()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Drops blank entries, trims, and removes case-insensitive duplicates, keeping the first
    /// occurrence and the input order. For example, [" P0-01", "p0-01", ""] stores ["P0-01"].
    /// </summary>
    private void SetAttentionFunctionCodes(IDeviceSession session, IEnumerable<string> keys)
    {
        _attentionFunctionCodesBySession[session.SessionId] = keys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Replaces the session's fault records with clones and keeps their given order.
    /// </summary>
    private void SetFaultRecords(IDeviceSession session, IEnumerable<InverterProjectFaultRecordValue> records)
    {
        _faultRecordsBySession[session.SessionId] = records.Select(CloneFaultRecord).ToList();
    }

    /// <summary>
    /// Drops records without a function code; among duplicates of one code (case-insensitive) the
    /// last record wins. The result is sorted by parameter key.
    /// </summary>
    private void SetModificationRecords(IDeviceSession session, IEnumerable<InverterProjectParameterModificationRecordValue> records)
    {
        _modificationRecordsBySession[session.SessionId] = records
            .Where(record => !string.IsNullOrWhiteSpace(record.FunctionCode))
            .GroupBy(record => record.FunctionCode, StringComparer.OrdinalIgnoreCase)
            .Select(group => CloneModificationRecord(group.Last()))
            .OrderBy(record => record.FunctionCode, ParameterKeyComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// Replaces the record with the same function code in place, or appends it, then re-sorts, so
    /// the list stays in parameter key order after every upsert. The stored object is a clone, so
    /// later changes to the caller's record do not leak into the cache.
    /// </summary>
    private void UpsertModificationRecord(IDeviceSession session, InverterProjectParameterModificationRecordValue record)
    {
        if (!_modificationRecordsBySession.TryGetValue(session.SessionId, out var records))
        {
            records = new List<InverterProjectParameterModificationRecordValue>();
            _modificationRecordsBySession[session.SessionId] = records;
        }

        var existingIndex = records.FindIndex(item =>
            string.Equals(item.FunctionCode, record.FunctionCode, StringComparison.OrdinalIgnoreCase));
        var cloned = CloneModificationRecord(record);
        if (existingIndex >= 0)
        {
            records[existingIndex] = cloned;
        }
        else
        {
            records.Add(cloned);
        }

        records.Sort((left, right) => ParameterKeyComparer.Instance.Compare(left.FunctionCode, right.FunctionCode));
    }

    /// <summary>
    /// Drops entries with no code or with a count of zero or less, and keeps the last of any
    /// duplicate codes. The result is ordered by count descending, then by parameter key.
    /// </summary>
    private void SetFrequentModificationRecords(IDeviceSession session, IEnumerable<InverterProjectFrequentModificationValue> records)
    {
        _frequentModificationRecordsBySession[session.SessionId] = records
            .Where(record => !string.IsNullOrWhiteSpace(record.FunctionCode) && record.Count > 0)
            .GroupBy(record => record.FunctionCode, StringComparer.OrdinalIgnoreCase)
            .Select(group => CloneFrequentModificationRecord(group.Last()))
            .OrderByDescending(record => record.Count)
            .ThenBy(record => record.FunctionCode, ParameterKeyComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// Changes the cached object in place, and the sort afterwards restores count-descending order.
    /// For example, with P0-01:3, P0-02:3 and P1-00:3, incrementing P1-00 to 4 moves it to the
    /// front.
    /// </summary>
    private void IncrementFrequentModificationRecord(IDeviceSession session, string functionCode, string? modifiedDateText)
    {
        if (!_frequentModificationRecordsBySession.TryGetValue(session.SessionId, out var records))
        {
            records = new List<InverterProjectFrequentModificationValue>();
            _frequentModificationRecordsBySession[session.SessionId] = records;
        }

        var existing = records.FirstOrDefault(item => string.Equals(item.FunctionCode, functionCode, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            records.Add(new InverterProjectFrequentModificationValue
            {
                FunctionCode = functionCode,
                Count = 1,
                ModifiedDateText = modifiedDateText
            });
        }
        else
        {
            existing.Count++;
            existing.ModifiedDateText = modifiedDateText;
        }

        records.Sort((left, right) =>
        {
            var countCompare = right.Count.CompareTo(left.Count);
            return countCompare != 0
                ? countCompare
                : ParameterKeyComparer.Instance.Compare(left.FunctionCode, right.FunctionCode);
        });
    }

    /// <summary>
    /// The clone methods copy field by field, and every cache read and write goes through them. A
    /// property missing from its clone method is therefore lost on get, set and save.
    /// </summary>
    private static InverterProjectFaultRecordValue CloneFaultRecord(InverterProjectFaultRecordValue record)
    {
        return new InverterProjectFaultRecordValue
        {
            DateTimeText = record.DateTimeText,
            FunctionCode = record.FunctionCode,
            Name = record.Name,
            Value = record.Value,
            Unit = record.Unit,
            FaultReason = record.FaultReason,
            Solution = record.Solution,
            RawFaultCode = record.RawFaultCode,
            RecordName = record.RecordName,
            FaultType = record.FaultType,
            RunningFrequency = record.RunningFrequency,
            OutputCurrent = record.OutputCurrent,
            BusVoltage = record.BusVoltage,
            InputTerminalState = record.InputTerminalState,
            OutputTerminalState = record.OutputTerminalState,
            DriveState = record.DriveState,
            PowerOnTime = record.PowerOnTime,
            RunningTime = record.RunningTime,
            PositionInfo = record.PositionInfo
        };
    }

    private static InverterProjectParameterModificationRecordValue CloneModificationRecord(
        InverterProjectParameterModificationRecordValue record)
    {
        return new InverterProjectParameterModificationRecordValue
        {
            FunctionCode = record.FunctionCode,
            Name = record.Name,
            NewValue = record.NewValue,
            OldValue = record.OldValue,
            DefaultValue = record.DefaultValue,
            MinimumValue = record.MinimumValue,
            MaximumValue = record.MaximumValue,
            ModifiedDateText = record.ModifiedDateText
        };
    }

    private static InverterProjectFrequentModificationValue CloneFrequentModificationRecord(
        InverterProjectFrequentModificationValue record)
    {
        return new InverterProjectFrequentModificationValue
        {
            FunctionCode = record.FunctionCode,
            Count = record.Count,
            ModifiedDateText = record.ModifiedDateText
        };
    }

    /// <summary>
    /// Splits the stored '/'-joined list, trims, dedupes case-insensitively and sorts by parameter
    /// key. A reopened project therefore lists its codes in key order even if they were saved in
    /// entry order.
    /// </summary>
    private static List<string> ParseAttentionFunctionCodes(string value)
    {
        return value
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, ParameterKeyComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// Null for an unsaved project; Path.GetDirectoryName also returns null for a root path.
    /// </summary>
    private string? GetCurrentProjectDirectory()
    {
        return string.IsNullOrWhiteSpace(CurrentProjectFilePath)
            ? null
            : Path.GetDirectoryName(CurrentProjectFilePath);
    }

    /// <summary>
    /// Used by the channel saves. An unsaved project is first saved as a whole, which requires at
    /// least one session, so channels are never written without a project folder.
    /// </summary>
    private string EnsureCurrentProjectDirectory()
    {
        if (string.IsNullOrWhiteSpace(CurrentProjectFilePath))
        {
            if (!_sessions.Sessions.Any())
            {
                throw new InvalidOperationException("当前没有已保存工程，且未添加驱动器，不能保存示波器配置。");
            }

            SaveProject();
        }

        var projectDirectory = GetCurrentProjectDirectory();
        if (string.IsNullOrWhiteSpace(projectDirectory))
        {
            throw new InvalidOperationException("当前工程路径无效，不能保存示波器配置。");
        }

        return projectDirectory;
    }

    private static string GetOscilloscopeDirectory(string projectDirectory)
    {
        return Path.Combine(projectDirectory, OscilloscopeDirectoryName);
    }

    private static string GetOscilloscopeChannelsFilePath(string projectDirectory)
    {
        return Path.Combine(GetOscilloscopeDirectory(projectDirectory), OscilloscopeChannelsFileName);
    }

    private static string GetCurveAcquisitionDirectory(string projectDirectory)
    {
        return Path.Combine(projectDirectory, CurveAcquisitionDirectoryName);
    }

    private static string GetCurveAcquisitionChannelsFilePath(string projectDirectory)
    {
        return Path.Combine(GetCurveAcquisitionDirectory(projectDirectory), CurveAcquisitionChannelsFileName);
    }

    /// <summary>
    /// The ids are copied to an array first because removing sessions changes the collection being
    /// enumerated.
    /// </summary>
    private void ClearSessions()
    {
        foreach (var sessionId in _sessions.Sessions.Select(session => session.SessionId).ToArray())
        {
            _sessions.RemoveSession(sessionId);
        }
    }

    /// <summary>
    /// Creates the parent folder if needed and overwrites any existing file.
    /// </summary>
    private void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllText(path, JsonSerializer.Serialize(value, _jsonOptions), Encoding.UTF8);
    }

    /// <summary>
    /// Returns null for a missing file; a file with invalid JSON makes the deserializer throw.
    /// </summary>
    private T? TryReadJson<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), _jsonOptions);
    }

    /// <summary>
    /// Writes sections and keys in dictionary enumeration order, with a blank line after each
    /// section. Line breaks in values are escaped so each entry stays on one line.
    /// </summary>
    private static void WriteIni(string path, IReadOnlyDictionary<string, Dictionary<string, string>> sections)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var builder = new StringBuilder();
        foreach (var section in sections)
        {
            builder.Append('[').Append(section.Key).AppendLine("]");
            foreach (var item in section.Value)
            {
                builder.Append(item.Key).Append('=').AppendLine(EscapeIniValue(item.Value));
            }

            builder.AppendLine();
        }

        File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// A minimal INI reader that trims lines, skips blank lines and lines starting with ';' or '#',
    /// and stores key=value pairs under the latest section header. Keys before any header go into a
    /// section with an empty name, and a later duplicate key overwrites an earlier one. Only the
    /// first '=' splits, so values may contain '='.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var currentSection = string.Empty;

        foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // A repeated section header merges into the existing section rather than replacing
                // it.
                currentSection = line[1..^1].Trim();
                if (!sections.ContainsKey(currentSection))
                {
                    sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                continue;
            }

            var separatorIndex = line.IndexOf('=');
            if (separatorIndex < 0)
            {
                continue;
            }

            if (!sections.ContainsKey(currentSection))
            {
                sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var key = line[..separatorIndex].Trim();
            var value = line[(separatorIndex + 1)..].Trim();
            sections[currentSection][key] = UnescapeIniValue(value);
        }

        return sections;
    }

    /// <summary>
    /// Returns the default only when the section or key is missing; a key that is present but empty
    /// returns an empty string.
    /// </summary>
    private static string GetValue(
        IReadOnlyDictionary<string, Dictionary<string, string>> ini,
        string section,
        string key,
        string defaultValue = "")
    {
        return ini.TryGetValue(section, out var values) && values.TryGetValue(key, out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// A missing key reads as empty, which fails to parse, so the default is used; non-numeric text
    /// falls back the same way.
    /// </summary>
    private static int GetIntValue(
        IReadOnlyDictionary<string, Dictionary<string, string>> ini,
        string section,
        string key,
        int defaultValue)
    {
        return int.TryParse(GetValue(ini, section, key), out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Parsing ignores case, and a missing or unrecognized name gives the default.
    /// </summary>
    private static TEnum GetEnumValue<TEnum>(
        IReadOnlyDictionary<string, Dictionary<string, string>> ini,
        string section,
        string key,
        TEnum defaultValue)
        where TEnum : struct
    {
        return Enum.TryParse<TEnum>(GetValue(ini, section, key), true, out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Adds the sanitized name to the set; if it is taken, tries the suffixes -2, -3 and so on
    /// until one is free, so the returned name is always already in the set. Matching is
    /// case-insensitive, so "drive" and "Drive" also get distinct folders.
    /// </summary>
    private static string CreateUniqueDirectoryName(string displayName, HashSet<string> usedDirectoryNames)
    {
        var baseName = SanitizeFileName(displayName);
        var candidate = baseName;
        var suffix = 2;
        while (!usedDirectoryNames.Add(candidate))
        {
            candidate = $"{baseName}-{suffix++}";
        }

        return candidate;
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_' and trims; an empty result
    /// becomes "Device". This also keeps '/' out of folder names, which the '/'-joined devNames
    /// list depends on.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(value
            .Select(ch => invalidChars.Contains(ch) ? '_' : ch)
            .ToArray())
            .Trim();

        return string.IsNullOrWhiteSpace(sanitized) ? "Device" : sanitized;
    }

    private static string NormalizeIniPath(string path)
    {
        return path.Replace('\\', '/');
    }

    /// <summary>
    /// Moves the path to the front, drops any case-insensitive duplicate, and keeps at most ten
    /// entries.
    /// </summary>
    private void RememberLastProject(string projectFilePath)
    {
        var existing = ReadRecentProjectFilePaths()
            .Where(path => !string.Equals(path, projectFilePath, StringComparison.OrdinalIgnoreCase));
        WriteRecentProjectFile(existing.Prepend(projectFilePath).Take(10).ToArray());
    }

    private string? ReadLastProjectFilePath()
    {
        return ReadRecentProjectFilePaths().FirstOrDefault();
    }

    /// <summary>
    /// Merges RecentProject ('@'-separated, with '/' converted to the platform separator) with
    /// lastProject, which goes first if it is not already listed. Blanks and case-insensitive
    /// duplicates are then removed. Paths whose files no longer exist are dropped, and recent.ini
    /// is rewritten whenever that removed anything, so a read can change the file.
    /// </summary>
    private IReadOnlyList<string> ReadRecentProjectFilePaths()
    {
        var recentProjectsFilePath = GetRecentProjectsFilePath();
        if (!File.Exists(recentProjectsFilePath))
        {
            return Array.Empty<string>();
        }

        var recent = ReadIni(recentProjectsFilePath);
        var values = GetValue(recent, "Normal", "RecentProject", "")
            .Split('@', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(path => path.Replace('/', Path.DirectorySeparatorChar))
            .ToList();

        var lastProject = GetValue(recent, "Normal", "lastProject", "")
            .Replace('/', Path.DirectorySeparatorChar);
        if (!string.IsNullOrWhiteSpace(lastProject)
            && !values.Any(path => string.Equals(path, lastProject, StringComparison.OrdinalIgnoreCase)))
        {
            values.Insert(0, lastProject);
        }

        var distinctExisting = values
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var existing = distinctExisting.Where(File.Exists).ToArray();
        if (!existing.SequenceEqual(distinctExisting, StringComparer.OrdinalIgnoreCase))
        {
            WriteRecentProjectFile(existing);
        }

        return existing;
    }

    /// <summary>
    /// lastProject is set to the first entry, or to empty for an empty list. RecentProject joins
    /// all entries with '@', using forward slashes.
    /// </summary>
    private static void WriteRecentProjectFile(IReadOnlyList<string> recentProjects)
    {
        var lastProject = recentProjects.FirstOrDefault() ?? string.Empty;
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Normal"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["lastProject"] = lastProject,
                ["RecentProject"] = string.Join('@', recentProjects.Select(NormalizeIniPath)),
                ["ProjectPath"] = NormalizeIniPath(DefaultProjectsDirectory),
                ["savedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            }
        };
        WriteIni(GetRecentProjectsFilePath(), ini);
    }

    private static string GetRecentProjectsFilePath()
    {
        return Path.Combine(DefaultProjectsDirectory, RecentProjectsFileName);
    }

    /// <summary>
    /// Searches recursively, so projects kept in their own subfolders are found. Returns null when
    /// the projects directory does not exist or contains no .ivp file.
    /// </summary>
    private static string? FindLatestProjectFilePath()
    {
        if (!Directory.Exists(DefaultProjectsDirectory))
        {
            return null;
        }

        return Directory.EnumerateFiles(DefaultProjectsDirectory, "*.ivp", SearchOption.AllDirectories)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => file.FullName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Turns carriage return and line feed into the two-character sequences \r and \n;
    /// UnescapeIniValue reverses this on read.
    /// </summary>
    private static string EscapeIniValue(string value)
    {
        return value.Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);
    }

    private static string UnescapeIniValue(string value)
    {
        return value.Replace("\\r", "\r", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Walks up from the app base directory to the first folder named bin, compared
    /// case-insensitively. If there is none, the base directory itself is used.
    /// </summary>
    private static string ResolveApplicationBinDirectory()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            if (string.Equals(directory.Name, "bin", StringComparison.OrdinalIgnoreCase))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Orders function-code keys of the form group-number, such as P0-05: first by group, with all
    /// P groups before all A groups, then by the number, then by case-insensitive text. Keys that
    /// do not fit this form sort after those that do. For example, P0-9 comes before P0-10 because
    /// 9 &lt; 10, and PF-01 (group 15) comes before A0-01 (group 16).
    /// </summary>
    private sealed class ParameterKeyComparer : IComparer<string>
    {
        public static readonly ParameterKeyComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            // Null sorts before any string.
            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            var left = ParseParameterKey(x);
            var right = ParseParameterKey(y);
            var groupCompare = left.GroupOrder.CompareTo(right.GroupOrder);
            if (groupCompare != 0)
            {
                return groupCompare;
            }

            // When group and number are both equal, as for "P0-5" and "P0-05", the
            // case-insensitive text comparison decides, so distinct keys never compare equal.
            var functionCompare = left.FunctionNumber.CompareTo(right.FunctionNumber);
            return functionCompare != 0
                ? functionCompare
                : StringComparer.OrdinalIgnoreCase.Compare(x, y);
        }

        /// <summary>
        /// Splits at the first '-' only. A missing or non-numeric number part becomes int.MaxValue,
        /// so such keys sort last within their group.
        /// </summary>
        private static (int GroupOrder, int FunctionNumber) ParseParameterKey(string key)
        {
            var parts = key.Split('-', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                return (int.MaxValue, int.MaxValue);
            }

            var groupOrder = ParseGroupOrder(parts[0]);
            var functionNumber = parts.Length > 1 && int.TryParse(parts[1], out var parsed)
                ? parsed
                : int.MaxValue;
            return (groupOrder, functionNumber);
        }

        /// <summary>
        /// Only two-character groups are ordered. 'P' plus a hex digit gives 0 to 15, and 'A' plus
        /// a hex digit gives 16 to 31, with the letter matched case-insensitively; anything else
        /// gives int.MaxValue. For example, "pA" gives 10 and "A3" gives 19.
        /// </summary>
        private static int ParseGroupOrder(string group)
        {
            if (group.Length != 2)
            {
                return int.MaxValue;
            }

            var kind = char.ToUpperInvariant(group[0]);
            var second = HexCharToInt(group[1]);
            if (second < 0)
            {
                return int.MaxValue;
            }

            return kind switch
            {
                'A' => 16 + second,
                'P' => second,
                _ => int.MaxValue
            };
        }

        /// <summary>
        /// Returns the value of a hex digit of either case, or -1 for any other character.
        /// </summary>
        private static int HexCharToInt(char value)
        {
            return value switch
            {
                >= '0' and <= '9' => value - '0',
                >= 'a' and <= 'f' => value - 'a' + 10,
                >= 'A' and <= 'F' => value - 'A' + 10,
                _ => -1
            };
        }
    }
}
