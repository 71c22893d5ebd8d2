/*
 * Loads one specific build of a native download engine, binds its exported functions to delegates
 * and initializes it, all inside the constructor. The DLL's SHA-256 must match a pinned value
 * before it is loaded. Callers create a magnet, BT or URL task to get a numeric handle, then start
 * it, poll GetInfo and GetTraffic, and finally Release it. Dispose uninitializes the engine once.
 * Check turns every nonzero native result that is checked into an InvalidOperationException naming
 * the operation and code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SimpleDownloader;

internal sealed class ThunderNativeSdk : IDisposable {
    /// <summary>
    /// Uppercase hex, because Convert.ToHexString produces uppercase, so the plain ordinal
    /// comparison in the constructor needs no case folding.
    /// </summary>
    const string SupportedHash = "B75A3636565CA1846025408BB7C85FCCE208074C7C4D99D29779D36D773DF981";

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint LoadLibraryEx(string path, nint file, uint flags);

    /// <summary>
    /// CharSet.Unicode marshals these strings as UTF-16, and the engine returns the new task handle
    /// through the out parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int CreateMagnet(
        string magnet,
        string torrentPath,
        out uint task);

    /// <summary>
    /// Unlike the other strings, which are UTF-16, the selection is marshaled as an ANSI string,
    /// and null is passed through as a null pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int CreateBt(
        string torrent,
        string directory,
        [MarshalAs(UnmanagedType.LPStr)] string? selection,
        out uint task);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int CreateP2sp(
        string url,
        string referrer,
        string cookies,
        string directory,
        string fileName,
        out uint task);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int TaskAction(uint task);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Uninitialize();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int SetIndexUrl(uint task, string url, uint length);

    /// <summary>
    /// Header name and value cross as UTF-8, not UTF-16 like the task-creation strings.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int AddHeader(
        uint task,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// The flow buffer is allocated by the engine and must be handed back to FreeFlow; GetTraffic
    /// pairs the two in a finally block.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int QueryFlow(uint task, int index, out nint flow);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int FreeFlow(nint flow);

    /// <summary>
    /// With Pack = 1 there is no padding, so in a 64-bit process this is 4+8+8+8+8 = 36 bytes, the
    /// size GetTraffic requires in Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct FlowHeader {
        public uint Size;
        public ulong Count;
        public nint Groups;
        public ulong Reserved1;
        public ulong Reserved2;
    }

    /// <summary>
    /// Packed to 4+4+8+8 = 24 bytes in a 64-bit process, the stride GetTraffic uses to step through
    /// the group array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct FlowGroup {
        public uint Size;
        public uint Type;
        public ulong Count;
        public nint Items;
    }

    /// <summary>
    /// Packed to 4+4+8 = 16 bytes, the stride GetTraffic uses to step through a group's items.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct FlowItem {
        public uint Size;
        public uint Flags;
        public ulong Bytes;
    }

    internal readonly record struct Traffic(ulong P2P, ulong Other);

    /// <summary>The values of TaskInfo.State: Stopped is a finished task, Idle one stopped unfinished.</summary>
    internal static class State {
        public const uint Idle = 0, Running = 1, Stopped = 2, Error = 3;
    }

    /// <summary>
    /// The declared fields pack to 4+4+2+30 = 40 bytes, matching the Size the constructor writes.
    /// PeerId must hold exactly 30 elements for ByValArray marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct InitOptions {
        public uint Size;
        public uint Flags;
        public ushort Port;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] PeerId;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Initialize(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string configDirectory,
        ref InitOptions options);

    /// <summary>
    /// Only the offsets that are read are declared; the rest of the 916 bytes is space the native
    /// query may fill. The explicit offsets leave Total and Downloaded unaligned.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 916)]
    internal struct TaskInfo {
        [FieldOffset(0)]
        public uint Size;
        [FieldOffset(4)]
        public uint State;
        [FieldOffset(8)]
        public uint Error;
        [FieldOffset(12)]
        public ulong Total;
        [FieldOffset(20)]
        public ulong Downloaded;
        [FieldOffset(44)]
        public uint Sources;
        [FieldOffset(48)]
        public uint Peers;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Query(uint task, ref TaskInfo info);

    readonly nint library;
    readonly TaskAction stop, delete, start;
    readonly Uninitialize uninitialize;
    readonly CreateMagnet createMagnet;
    readonly CreateBt createBt;
    readonly CreateP2sp createP2sp;
    readonly Query query;
    readonly QueryFlow queryFlow;
    readonly FreeFlow freeFlow;
    readonly AddHeader addHeader;
    readonly SetIndexUrl setIndexUrl;
    /// <summary>
    /// Set only after XL_Init succeeds, so Dispose calls XL_UnInit at most once and never for a
    /// failed start.
    /// </summary>
    bool initialized;

    /// <summary>
    /// Checks run before anything is loaded: file present, hash matches, then the config
    /// directory's UTF-8 length. A 40-character Chinese path is 120 UTF-8 bytes, so it fails the
    /// 100-byte limit even though it is only 40 characters long.
    /// </summary>
    public ThunderNativeSdk(string runtimeDirectory, string configDirectory) {
        var dll = Path.Combine(runtimeDirectory, "DownloadSDK.dll");
        if (!File.Exists(dll))
            throw new FileNotFoundException(
                "缺少迅雷运行库，请保留程序旁的 engine\\thunder 目录。", dll);
        var actualHash = Convert.ToHexString(
            SHA256.HashData(File.ReadAllBytes(dll)));
        if (actualHash != SupportedHash)
            throw new InvalidOperationException(
                "迅雷运行库版本不匹配，请使用本程序构建时的 SDK。");
        Directory.CreateDirectory(configDirectory);
        if (System.Text.Encoding.UTF8.GetByteCount(configDirectory) > 100)
            throw new InvalidOperationException("迅雷配置目录过长。");
        library = LoadLibraryEx(dll, 0,
            0x00001100 /* LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_DEFAULT_DIRS */);
        if (library == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法加载迅雷引擎或依赖库。");
        // A missing export makes NativeLibrary.GetExport throw, and a nonzero XL_Init result makes
        // Check throw. In both cases the library is freed and the exception rethrown, and the
        // object is never returned to be disposed.
        try {
            start = Bind<TaskAction>("XL_StartTask");
            stop = Bind<TaskAction>("XL_StopTask");
            delete = Bind<TaskAction>("XL_DeleteTask");
            uninitialize = Bind<Uninitialize>("XL_UnInit");
            query = Bind<Query>("XL_QueryTaskInfo");
            createMagnet = Bind<CreateMagnet>("XL_CreateMagnetTask");
            createBt = Bind<CreateBt>("XL_CreateBTTask");
            createP2sp = Bind<CreateP2sp>("XL_CreateP2spTask");
            queryFlow = Bind<QueryFlow>("XL_QueryTaskFlow");
            freeFlow = Bind<FreeFlow>("XL_FreeTaskFlow");
            addHeader = Bind<AddHeader>("XL_AddHttpHeaderField");
            setIndexUrl = Bind<SetIndexUrl>("XL_SetP2SPTaskIdxURL");
            var options = new InitOptions { Size = 40, Flags = 0x01, PeerId = new byte[30] };
            Check(Bind<Initialize>("XL_Init")(configDirectory, ref options), "初始化引擎");
            initialized = true;
        } catch {
            NativeLibrary.Free(library);
            throw;
        }
    }

    /// <summary>
    /// Resolves an export by name from the loaded module and wraps it as a callable delegate of the
    /// given signature.
    /// </summary>
    T Bind<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(
            NativeLibrary.GetExport(library, name));

    /// <summary>
    /// Zero is success; for example, a result of 5 from starting a task becomes an exception whose
    /// message holds the operation and the 5.
    /// </summary>
    internal static void Check(int result, string operation) {
        if (result != 0) throw new InvalidOperationException(
            $"迅雷{operation}失败（{result}）。");
    }

    public uint CreateMagnetTask(string magnet, string torrent) {
        Check(createMagnet(magnet, torrent, out var task), "创建磁力任务");
        return task;
    }

    public uint CreateBtTask(string torrent, string directory) {
        // NULL is the "download all files" selection; an empty string would select none.
        Check(createBt(torrent, directory, null, out var task), "创建 BT 任务");
        return task;
    }

    /// <summary>
    /// Referrer and cookies are sent as empty strings.
    /// </summary>
    public uint CreateFileTask(string url, string directory, string fileName) {
        Check(createP2sp(url, "", "", directory, fileName, out var task),
            "创建文件任务");
        return task;
    }

    /// <summary>
    /// The length passed is string.Length, a count of UTF-16 code units. Because the index URL is
    /// checked first, a failure there skips adding the bearer header.
    /// </summary>
    public void SetProxySource(uint task, string originalUrl, string token) {
        Check(setIndexUrl(task, originalUrl, (uint)originalUrl.Length), "设置资源索引");
        Check(addHeader(task, "Authorization", "Bearer " + token), "设置代理请求");
    }

    /// <summary>
    /// Returns null when the query fails, the pointer is zero, the header size is not 36, or any
    /// count exceeds 65536. The finally block frees any nonzero pointer, even after a failed result
    /// or an exception.
    /// </summary>
    public Traffic? GetTraffic(uint task) {
        var result = queryFlow(task, -1, out var flow);
        try {
            if (result != 0 || flow == 0) return null;
            var header = Marshal.PtrToStructure<FlowHeader>(flow);
            if (header.Size != 36 || header.Count > 64 * 1024)
                return null;
            ulong p2p = 0, other = 0;
            for (ulong g = 0; g < header.Count; g++) {
                var group = Marshal.PtrToStructure<FlowGroup>(
                    header.Groups + checked((int)g * 24));
                // Never walk a group size advertised by the DLL without
                // crossing this independently checked bound first.
                if (group.Count > 64 * 1024) return null;
                for (ulong i = 0; i < group.Count; i++) {
                    var item = Marshal.PtrToStructure<FlowItem>(
                        group.Items + checked((int)i * 16));
                    // An item with any bit of this mask set counts as peer traffic, and every
                    // other item counts as other traffic. Checked addition throws
                    // OverflowException, and the buffer is still freed.
                    if ((item.Flags & 0xE40000) != 0) p2p = checked(p2p + item.Bytes);
                    else other = checked(other + item.Bytes);
                }
            }
            return new Traffic(p2p, other);
        } finally {
            if (flow != 0) freeFlow(flow);
        }
    }

    public void Start(uint task) => Check(start(task), "启动任务");

    /// <summary>
    /// Size tells the engine how large the buffer is, and the engine fills the struct in place
    /// through the ref.
    /// </summary>
    public TaskInfo GetInfo(uint task) {
        var info = new TaskInfo { Size = 916 };
        Check(query(task, ref info), "查询进度");
        return info;
    }

    /// <summary>
    /// Handle 0 means no task; the results of stop and delete are not checked.
    /// </summary>
    public void Release(uint task) {
        if (task == 0) return;
        stop(task);  // Best-effort cleanup; release continues regardless.
        delete(task);
    }

    public void Dispose() {
        if (!initialized) return;
        initialized = false;
        uninitialize();
        // The native image is deliberately left loaded.
    }
}
