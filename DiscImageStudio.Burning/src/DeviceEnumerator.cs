/*
 * Declares the internal interfaces the burner code works through: two disposable session
 * interfaces, one that turns a content stream into a raw CD image and one that drives a sequential
 * Blu-ray write, plus a COM interface bound by GUID for raw device commands and descriptor
 * queries. Every COM method is marked PreserveSig, so a failure comes back as an int HRESULT that
 * the caller must check rather than as an exception.
 */
namespace DiscImageStudio.Burning;

internal interface ICdRawImageSession : IDisposable
{
    long StartOfLeadout { get; }
    /// <summary>
    /// Takes a COM stream and returns a COM stream rather than a managed Stream, so the image can
    /// go straight to COM consumers.
    /// </summary>
    System.Runtime.InteropServices.ComTypes.IStream CreateImage(
        System.Runtime.InteropServices.ComTypes.IStream content);
}

internal interface IBluRaySequentialSession : IDisposable
{
    void Acquire();
    BluRaySequentialMediaInfo ReadMedia();
    /// <summary>
    /// Returns an OpticalWriteSpeed separate from the requested one, so callers should use the
    /// returned value rather than assume the request was applied.
    /// </summary>
    OpticalWriteSpeed ConfigureWrite(OpticalWriteSpeed requested);
    /// <summary>
    /// The sector count is a separate uint, so the caller must work it out from the content before
    /// writing.
    /// </summary>
    void Write(System.Runtime.InteropServices.ComTypes.IStream content, uint sectorCount);
    void CancelWrite();
    void Flush();
    /// <summary>
    /// Takes a track number, so the caller must know which track the written data occupies before
    /// closing it.
    /// </summary>
    void CloseTrack(int trackNumber);
    void CloseDisc();
    void Release();
}

/// <summary>
/// The runtime maps these methods to native vtable slots in declaration order, so members must not
/// be reordered, inserted or removed.
/// </summary>
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.Guid("27354132-7F64-5B0F-8F00-5D77AFBE261E")]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDiscRecorder2ExCommands
{
    /// <summary>
    /// SizeParamIndex = 1 makes the marshaller take the cdb length from cdbSize, and sense comes
    /// back as a fixed 18-byte array.
    /// </summary>
    [System.Runtime.InteropServices.PreserveSig]
    int SendCommandNoData(
        [System.Runtime.InteropServices.In]
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)]
        byte[] cdb,
        uint cdbSize,
        [System.Runtime.InteropServices.Out]
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 18)]
        byte[] sense,
        uint timeout);

    /// <summary>
    /// Uses the same cdb and sense handling, and sends bufferSize bytes from unmanaged memory that
    /// the caller must keep valid for the whole call.
    /// </summary>
    [System.Runtime.InteropServices.PreserveSig]
    int SendCommandSendDataToDevice(
        [System.Runtime.InteropServices.In]
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)]
        byte[] cdb,
        uint cdbSize,
        [System.Runtime.InteropServices.Out]
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 18)]
        byte[] sense,
        uint timeout,
        nint buffer,
        uint bufferSize);

    /// <summary>
    /// Reads into a caller-supplied unmanaged buffer; treat fetched, not bufferSize, as the count
    /// of valid bytes.
    /// </summary>
    [System.Runtime.InteropServices.PreserveSig]
    int SendCommandGetDataFromDevice(
        [System.Runtime.InteropServices.In]
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)]
        byte[] cdb,
        uint cdbSize,
        [System.Runtime.InteropServices.Out]
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 18)]
        byte[] sense,
        uint timeout,
        nint buffer,
        uint bufferSize,
        out uint fetched);

    /// <summary>
    /// These queries return native memory through an out pointer and a count, so the caller must
    /// copy it out with Marshal and read no further than that count.
    /// </summary>
    [System.Runtime.InteropServices.PreserveSig]
    int ReadDvdStructure(uint format, uint address, uint layer, uint agid, out nint data, out uint count);

    [System.Runtime.InteropServices.PreserveSig]
    int SendDvdStructure(uint format, nint data, uint count);

    [System.Runtime.InteropServices.PreserveSig]
    int GetAdapterDescriptor(out nint data, out uint byteSize);

    [System.Runtime.InteropServices.PreserveSig]
    int GetDeviceDescriptor(out nint data, out uint byteSize);

    [System.Runtime.InteropServices.PreserveSig]
    int GetDiscInformation(out nint data, out uint byteSize);

    [System.Runtime.InteropServices.PreserveSig]
    int GetTrackInformation(uint address, int addressType, out nint data, out uint byteSize);

    /// <summary>
    /// U1 marshals the bool as one byte rather than the default four-byte Win32 BOOL.
    /// </summary>
    [System.Runtime.InteropServices.PreserveSig]
    int GetFeaturePage(int requestedFeature,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool currentFeatureOnly,
        out nint data, out uint byteSize);

    [System.Runtime.InteropServices.PreserveSig]
    int GetModePage(int requestedModePage, int requestType, out nint data, out uint byteSize);

    [System.Runtime.InteropServices.PreserveSig]
    int SetModePage(int requestType, nint data, uint byteSize);

    [System.Runtime.InteropServices.PreserveSig]
    int GetSupportedFeaturePages(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool currentFeatureOnly,
        out nint data, out uint byteSize);

    [System.Runtime.InteropServices.PreserveSig]
    int GetSupportedProfiles(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool currentOnly,
        out nint data, out uint validProfiles);

    [System.Runtime.InteropServices.PreserveSig]
    int GetSupportedModePages(int requestType, out nint data, out uint validPages);

    [System.Runtime.InteropServices.PreserveSig]
    int GetByteAlignmentMask(out uint value);

    [System.Runtime.InteropServices.PreserveSig]
    int GetMaximumNonPageAlignedTransferSize(out uint value);

    [System.Runtime.InteropServices.PreserveSig]
    int GetMaximumPageAlignedTransferSize(out uint value);
}
