/*
 * Keeps a process-wide table of native Windows file and directory handles, keyed by random GUID
 * strings, and serves named operations on them through Call, which takes an argument dictionary
 * and returns strings, numbers, dictionaries or null. A caller first obtains a root descriptor
 * with "absolute-directory", which walks a drive or UNC path one validated component at a time.
 * Every later open names a single leaf relative to an already opened parent handle, so no step
 * resolves a full path again. Each open asks for the reparse point itself rather than its target
 * and checks the handle's type, and failures surface as SourceFsException values carrying
 * POSIX-like codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

/// <summary>Exposes native filesystem descriptors through named source operations.</summary>
public static class SourceOperations {
  /// <summary>
  /// Native access and create-option bits: SYNCHRONIZE, FILE_READ_ATTRIBUTES,
  /// FILE_WRITE_ATTRIBUTES, DELETE, READ_CONTROL and WRITE_DAC, then FILE_OPEN_REPARSE_POINT,
  /// FILE_SYNCHRONOUS_IO_NONALERT and FILE_DIRECTORY_FILE for the options argument.
  /// </summary>
  private const uint Sync=0x00100000, ReadAttrs=0x80, WriteAttrs=0x100, Delete=0x10000, ReadControl=0x00020000, WriteDac=0x00040000, NoFollow=0x00200000, Synchronous=0x20, Directory=1;
  /// <summary>
  /// Largest byte count a single read or write moves, 256 KiB; the write operation's base64 length
  /// limit is derived from it.
  /// </summary>
  private const int Chunk=262144;
  /// <summary>
  /// The ntdll calls return NTSTATUS directly, so SetLastError is off and their results go through
  /// Status rather than GetLastWin32Error.
  /// </summary>
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtCreateFile(out SafeFileHandle handle,uint access,[In] ref Attributes attributes,out IoStatus status,IntPtr allocation,uint fileAttributes,uint share,uint disposition,uint options,IntPtr ea,uint eaLength);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtOpenFile(out SafeFileHandle handle,uint access,[In] ref Attributes attributes,out IoStatus status,uint share,uint options);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtQueryInformationFile(SafeFileHandle handle,out IoStatus status,IntPtr value,uint length,int kind);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtSetInformationFile(SafeFileHandle handle,out IoStatus status,IntPtr value,uint length,int kind);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtQueryVolumeInformationFile(SafeFileHandle handle,out IoStatus status,out FullSize value,uint length,int kind);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtFlushBuffersFileEx(SafeFileHandle handle,uint flags,IntPtr parameters,uint size,out IoStatus status);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtQueryDirectoryFile(SafeFileHandle handle,IntPtr eventHandle,IntPtr apc,IntPtr context,out IoStatus status,IntPtr buffer,uint length,int kind,byte single,IntPtr name,byte restart);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern uint RtlNtStatusToDosError(int status);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern uint QueryDosDeviceW(string name,StringBuilder target,int capacity);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle,int kind,out Identity value,uint length);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle,int kind,out AttributeTag value,uint length);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle,out ByHandleInfo value);
  [DllImport("kernel32.dll", ExactSpelling=true, SetLastError=true)] private static extern bool GetVolumeInformationByHandleW(SafeFileHandle handle,IntPtr volumeName,uint volumeNameLength,IntPtr serialNumber,IntPtr maxComponentLength,out uint flags,IntPtr fileSystemName,uint fileSystemNameLength);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern uint GetFileType(SafeFileHandle handle);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)] private static extern uint GetDriveTypeW(string root);
  [DllImport("mpr.dll", CharSet=CharSet.Unicode, ExactSpelling=true)] private static extern int WNetGetUniversalNameW(string path,uint level,IntPtr buffer,ref uint size);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string value,uint revision,out IntPtr descriptor,out uint length);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern uint GetSecurityInfo(SafeFileHandle handle,int type,uint information,out IntPtr owner,out IntPtr group,out IntPtr dacl,out IntPtr sacl,out IntPtr descriptor);
  [DllImport("ntdll.dll", SetLastError=false)] private static extern int NtSetSecurityObject(SafeFileHandle handle,uint information,IntPtr descriptor);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
  [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr value);
  /// <summary>
  /// UNICODE_STRING: Length and MaximumLength count bytes, not characters, and the buffer needs no
  /// terminator.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Unicode { public ushort Length; public ushort MaximumLength; public IntPtr Buffer; }
  /// <summary>
  /// OBJECT_ATTRIBUTES: a non-zero RootDirectory makes ObjectName relative to that open handle.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Attributes { public uint Length; public IntPtr RootDirectory, ObjectName; public uint Flags; public IntPtr SecurityDescriptor, SecurityQualityOfService; }
  /// <summary>
  /// IO_STATUS_BLOCK; after a create, Information holds the disposition actually taken, which
  /// OpenNative compares with 2 (created).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct IoStatus { public IntPtr Status, Information; }
  /// <summary>
  /// Header of the rename and link record passed to NtSetInformationFile; First only marks where
  /// the variable-length name begins, and MoveOrLink writes the name from that offset.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct LinkHeader { public byte Replace; public IntPtr Root; public uint NameLength; public char First; }
  /// <summary>
  /// FILE_STANDARD_INFORMATION (class 5); Eof is the size reported by stat.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Standard { public long Allocation, Eof; public uint Links; public byte DeletePending, Directory; }
  /// <summary>
  /// FILE_BASIC_INFORMATION (class 4); times are 100-nanosecond ticks since 1601, and Attributes
  /// carries the read-only (1) and reparse-point (0x400) bits.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Basic { public long Creation, Access, Write, Change; public uint Attributes; }
  /// <summary>
  /// FILE_ID_INFO: a 64-bit volume serial and a 128-bit file id, which together identify a file
  /// across reopenings.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Identity { public ulong Volume; [MarshalAs(UnmanagedType.ByValArray,SizeConst=16)] public byte[] Id; }
  [StructLayout(LayoutKind.Sequential)] private struct AttributeTag { public uint Attributes, ReparseTag; }
  /// <summary>
  /// FILE_FS_FULL_SIZE_INFORMATION; the free counts are in allocation units, not bytes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct FullSize { public long Total, CallerAvailable, ActualAvailable; public uint SectorsPerUnit, BytesPerSector; }
  /// <summary>
  /// BY_HANDLE_FILE_INFORMATION, read only as a fallback source of the volume serial and 64-bit
  /// file index.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct ByHandleInfo { public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }

  /// <summary>
  /// Maps a Win32 error code to a short POSIX-style name, falling back to "source-native-" plus the
  /// number, and stores the code and failing call name in Data; it builds the exception and leaves
  /// throwing to the caller.
  /// </summary>
  private static SourceFsException WinError(int code, string syscall) {
    string name=code==2||code==3?"ENOENT":code==5?"EACCES":code==80||code==183?"EEXIST":code==32||code==33?"EBUSY":code==145?"ENOTEMPTY":code==120||code==50||code==1?"ENOTSUP":code==267?"ENOTDIR":code==206?"ENAMETOOLONG":code==19?"EROFS":code==87?"EINVAL":code==6?"EBADF":"source-native-"+code;
    SourceFsException value=new SourceFsException(name,new Win32Exception(code).Message);value.Data["win32ErrorCode"]=code;value.Data["syscall"]=syscall;return value;
  }
  /// <summary>
  /// Zero and positive NTSTATUS values pass; any negative value, warnings included, throws. The two
  /// statuses that mean a reparse point was met become unsafe-source-path, and all others are
  /// translated to a Win32 code and named by WinError.
  /// </summary>
  private static void Status(int status,string syscall) {
    if(status>=0) return;
    SourceFsException value=status==unchecked((int)0xC000050B)|| status==unchecked((int)0xC0000279)?new SourceFsException("unsafe-source-path","A source path is a reparse point."):WinError((int)RtlNtStatusToDosError(status),syscall);value.Data["syscall"]=syscall;value.Data["ntStatus"]=unchecked((uint)status);throw value;
  }
  /// <summary>
  /// One open native object. References counts the table ids pointing at it; the handle and stream
  /// are released only when that count reaches zero or in DisposeAll.
  /// </summary>
  private sealed class Entry {
    /// <summary>
    /// EnumerationStarted makes only the first directory query restart the scan; NetworkReadOnly is
    /// inherited by every child opened beneath a UNC root.
    /// </summary>
    public SafeFileHandle Handle; public FileStream Stream; public bool IsDirectory, IsRoot, EnumerationStarted, Created, NetworkReadOnly;
    public int References=1;
    /// <summary>
    /// The stream wraps the same handle, so it is disposed first; the finally still releases the
    /// handle if the stream throws.
    /// </summary>
    public void Dispose() { try { if(Stream!=null) Stream.Dispose(); } finally { Handle.Dispose(); } }
  }
  /// <summary>
  /// After a retain, several ids share one Entry in this map.
  /// </summary>
  private static readonly Dictionary<string,Entry> Handles=new Dictionary<string,Entry>();
  /// <summary>
  /// The only owners accepted for private directories and the only principals their access lists
  /// may allow: the current user, LocalSystem and the built-in Administrators group.
  /// </summary>
  private static readonly SecurityIdentifier User=WindowsIdentity.GetCurrent().User,SystemSid=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),AdminSid=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
  /// <summary>
  /// Unknown ids and handles that are already closed both surface as EBADF.
  /// </summary>
  private static Entry Get(string id) { Entry value; if(!Handles.TryGetValue(id,out value)||value.Handle.IsClosed) throw new SourceFsException("EBADF","The native source descriptor is closed."); return value; }
  /// <summary>
  /// Takes ownership of the entry: when 4096 ids are already held the entry is disposed before the
  /// error is thrown, so callers need no cleanup after a failed Add.
  /// </summary>
  private static string Add(Entry value) { if(Handles.Count>=4096) { value.Dispose(); throw new SourceFsException("source-queue-full","Too many source descriptors are open."); } string id=Guid.NewGuid().ToString(); Handles.Add(id,value);return id; }
  /// <summary>
  /// Closing an unknown id does nothing. The entry is disposed only when its last id goes; an entry
  /// retained once has References 2 and survives the first close.
  /// </summary>
  private static void Close(string id) { Entry value; if(!Handles.TryGetValue(id,out value)) return; Handles.Remove(id); if(--value.References==0)value.Dispose(); }
  /// <summary>
  /// Accepts exactly one name component and returns it unchanged. Separators, the colon that would
  /// name an alternate stream, wildcard and control characters, dot and dot-dot, trailing dots or
  /// spaces and reserved device names with or without an extension are refused, so "nul.txt" fails
  /// as well as "a\b".
  /// </summary>
  private static string Leaf(string value) {
    if(string.IsNullOrEmpty(value)||value=="."||value==".."||value.IndexOfAny(new char[]{'\\','/',':','\0','<','>','"','|','?','*'})>=0||Regex.IsMatch(value,"[\\x00-\\x1f]")||value.EndsWith(".")||value.EndsWith(" ")||Regex.IsMatch(value,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase))throw new SourceFsException("EINVAL","Expected one unambiguous Windows source filesystem leaf.");return value;
  }
  /// <summary>
  /// Reads one fixed-size information class into an unmanaged buffer the size of T and marshals it
  /// back; the struct layout must match kind (4 for Basic, 5 for Standard).
  /// </summary>
  private static T Query<T>(Entry entry,int kind) where T : struct {
    IntPtr value=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));try{ IoStatus status;Status(NtQueryInformationFile(entry.Handle,out status,value,(uint)Marshal.SizeOf(typeof(T)),kind),"NtQueryInformationFile");return (T)Marshal.PtrToStructure(value,typeof(T));}finally{Marshal.FreeHGlobal(value);}
  }
  /// <summary>
  /// Prefers the 128-bit id of the FileIdInfo class (18). On the errors meaning the class is
  /// unsupported it falls back to the older by-handle call, packing the low then high 32-bit index
  /// into the first eight bytes and leaving the rest zero; any other error is thrown.
  /// </summary>
  private static Identity FileIdentity(Entry entry) {
    Identity value;if(GetFileInformationByHandleEx(entry.Handle,18,out value,(uint)Marshal.SizeOf(typeof(Identity))))return value;int code=Marshal.GetLastWin32Error();
    if(code==1||code==50||code==87||code==120){ByHandleInfo info;if(!GetFileInformationByHandle(entry.Handle,out info))throw WinError(Marshal.GetLastWin32Error(),"GetFileInformationByHandle");byte[] id=new byte[16];Array.Copy(BitConverter.GetBytes(info.IndexLow),0,id,0,4);Array.Copy(BitConverter.GetBytes(info.IndexHigh),0,id,4,4);return new Identity{Volume=info.Volume,Id=id};} throw WinError(code,"GetFileInformationByHandleEx");
  }
  /// <summary>
  /// Requires a disk object (file type 1), no reparse point unless allowReparse, and a directory
  /// bit equal to the expected kind. A mismatch throws not-regular-source with the observed values
  /// and, for reparse points, the tag or the error from reading it. IsDirectory is updated only on
  /// success.
  /// </summary>
  private static void Check(Entry entry,bool directory,bool allowReparse) {
    Basic basic=Query<Basic>(entry,4);Standard standard=Query<Standard>(entry,5);uint type=GetFileType(entry.Handle);
    if(type!=1 || (!allowReparse&&(basic.Attributes&0x400)!=0) || (standard.Directory!=0)!=directory){SourceFsException failure=new SourceFsException("not-regular-source","The opened source is a reparse point, device or unexpected directory.");failure.Data["operation"]="check-source-type";failure.Data["fileType"]=type;failure.Data["fileAttributes"]=basic.Attributes;failure.Data["isDirectory"]=standard.Directory!=0;failure.Data["expectedDirectory"]=directory;if((basic.Attributes&0x400)!=0){AttributeTag tag;if(GetFileInformationByHandleEx(entry.Handle,9,out tag,(uint)Marshal.SizeOf(typeof(AttributeTag))))failure.Data["reparseTag"]=tag.ReparseTag;else failure.Data["reparseTagError"]=Marshal.GetLastWin32Error();}throw failure;}
    entry.IsDirectory=directory;
  }
  /// <summary>
  /// The current user owns it, and a protected DACL (P) gives full access, inherited by child files
  /// and folders, to that user, SYSTEM and Administrators only.
  /// </summary>
  private static string PrivateSddl() { return "O:"+User.Value+"D:P(A;OICI;FA;;;"+User.Value+")(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)"; }
  /// <summary>
  /// The descriptor is allocated by the system and must be released with LocalFree, as OpenNative
  /// and EnsurePrivate do.
  /// </summary>
  private static IntPtr PrivateDescriptor() { IntPtr value;uint length;if(!ConvertStringSecurityDescriptorToSecurityDescriptorW(PrivateSddl(),1,out value,out length))throw WinError(Marshal.GetLastWin32Error(),"ConvertStringSecurityDescriptorToSecurityDescriptorW");return value; }
  private static bool TrustedOwner(SecurityIdentifier owner) { return User.Equals(owner)||SystemSid.Equals(owner)||AdminSid.Equals(owner); }
  /// <summary>
  /// Tests the FILE_PERSISTENT_ACLS bit (0x8) of the volume holding the handle; without it the
  /// volume cannot keep the private access list.
  /// </summary>
  private static bool SupportsPersistentAcls(Entry entry) {
    uint flags;if(!GetVolumeInformationByHandleW(entry.Handle,IntPtr.Zero,0,IntPtr.Zero,IntPtr.Zero,out flags,IntPtr.Zero,0))throw WinError(Marshal.GetLastWin32Error(),"GetVolumeInformationByHandleW");return (flags&0x00000008)!=0;
  }
  /// <summary>
  /// Reads owner and DACL (information mask 5), which needs READ_CONTROL on the handle, and copies
  /// the system-allocated descriptor into a managed RawSecurityDescriptor before freeing it.
  /// </summary>
  private static RawSecurityDescriptor Security(Entry entry) {
    IntPtr owner,group,dacl,sacl,descriptor;uint result=GetSecurityInfo(entry.Handle,1,5,out owner,out group,out dacl,out sacl,out descriptor);
    if(result!=0)throw WinError((int)result,"GetSecurityInfo");try{byte[] raw=new byte[(int)GetSecurityDescriptorLength(descriptor)];Marshal.Copy(descriptor,raw,0,raw.Length);return new RawSecurityDescriptor(raw,0);}finally{LocalFree(descriptor);} 
  }
  /// <summary>
  /// A foreign owner is refused outright. A DACL that still inherits is replaced by the private
  /// protected one, which needs the WRITE_DAC access OpenNative requests for private directories,
  /// and the descriptor is read again; an already protected DACL is only checked, never rewritten.
  /// </summary>
  private static void EnsurePrivate(Entry entry) {
    RawSecurityDescriptor security=Security(entry);
    if(!TrustedOwner(security.Owner))throw new SourceFsException("unsafe-source-directory","The source directory belongs to a different owner.");
    if((security.ControlFlags&ControlFlags.DiscretionaryAclProtected)==0){IntPtr descriptor=PrivateDescriptor();try{Status(NtSetSecurityObject(entry.Handle,0x80000004u /*PROTECTED_DACL|DACL*/,descriptor),"NtSetSecurityObject");}finally{LocalFree(descriptor);}security=Security(entry);}
    // Every condition is rechecked on the fresh descriptor; a null DACL would grant everyone
    // access and is refused as well.
    if(!TrustedOwner(security.Owner)||(security.ControlFlags&ControlFlags.DiscretionaryAclProtected)==0||security.DiscretionaryAcl==null)throw new SourceFsException("unsafe-source-directory","The source directory has no protected private access list.");
    // Only access-allowed entries are compared with the three accepted SIDs; deny entries may
    // stay.
    AceEnumerator enumerator=security.DiscretionaryAcl.GetEnumerator(); while(enumerator.MoveNext()){QualifiedAce ace=enumerator.Current as QualifiedAce;if(ace!=null&&ace.AceQualifier==AceQualifier.AccessAllowed&&!ace.SecurityIdentifier.Equals(User)&&!ace.SecurityIdentifier.Equals(SystemSid)&&!ace.SecurityIdentifier.Equals(AdminSid))throw new SourceFsException("unsafe-source-directory","The source directory grants access outside its owner and system administrators.");}
  }
  /// <summary>
  /// Opens or creates name relative to parent, or as an absolute NT path when parent is null, and
  /// returns an owned Entry. create is "open", "create" (fails if present) or "open-or-create";
  /// self reopens the parent through an empty name. attributesOnly skips data access and accepts
  /// either kind, and allowReparse lets a reparse point itself be returned.
  /// </summary>
  private static Entry OpenNative(Entry parent,string name,bool directory,bool read,bool write,string create,bool privateDirectory,bool attributesOnly,bool allowReparse,bool deleteAccess,bool self) {
    // root holds for absolute opens and for reopenings of a root, and keeps Delete access off such
    // directories.
    bool networkReadOnly=parent!=null&&parent.NetworkReadOnly;bool root=parent==null||(self&&parent.IsRoot);
    // Beneath a UNC root only plain opens of existing objects without write, delete or private
    // access are allowed.
    if(networkReadOnly&&(write||privateDirectory||deleteAccess||create!="open"))throw new SourceFsException("EROFS","Network source descriptors are read-only.");
    // The parent is rechecked before its handle anchors the relative name, so a closed,
    // non-directory or reparse handle fails here.
    if(parent!=null)Check(parent,true,false);
    IntPtr nameStorage=IntPtr.Zero,nameDescriptor=IntPtr.Zero,descriptor=IntPtr.Zero;SafeFileHandle handle=null;
    try {
      // An empty name leaves the string zeroed, which names the root handle itself. Length counts
      // bytes, and the checked cast throws OverflowException for names over 32767 characters
      // instead of wrapping.
      Unicode absolute=new Unicode();if(name.Length!=0){nameStorage=Marshal.StringToHGlobalUni(name);checked{absolute.Length=(ushort)(name.Length*2);}absolute.MaximumLength=absolute.Length;absolute.Buffer=nameStorage;}
      nameDescriptor=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Unicode)));Marshal.StructureToPtr(absolute,nameDescriptor,false);
      // The private descriptor only takes effect when this call actually creates the object.
      if(create!="open")descriptor=PrivateDescriptor();
      // 0x1040 adds to case-insensitive lookup the flag that fails a relative open on any reparse
      // point met in the name; it is left off for absolute opens and when reparse points are
      // allowed.
      Attributes attrs=new Attributes{Length=(uint)Marshal.SizeOf(typeof(Attributes)),RootDirectory=parent==null?IntPtr.Zero:parent.Handle.DangerousGetHandle(),ObjectName=nameDescriptor,Flags=(uint)(allowReparse||parent==null?0x00000040 /*OBJ_CASE_INSENSITIVE*/:0x00001040),SecurityDescriptor=descriptor};
      uint access=Sync|ReadAttrs;
      // Writable directories may add files and subdirectories and, unless a root, be deleted;
      // WRITE_DAC is requested only where EnsurePrivate may rewrite the DACL.
      if(directory){access|=ReadControl|0x00000001/*FILE_LIST_DIRECTORY*/|(write?WriteAttrs|0x00000002/*FILE_ADD_FILE*/|0x00000004/*FILE_ADD_SUBDIRECTORY*/|(root?0:Delete):0)|(privateDirectory?WriteDac:0);}
      else if(!attributesOnly)access|=(uint)((read?0x00000001/*FILE_READ_DATA*/:0)|(write?0x00000002/*FILE_WRITE_DATA*/|WriteAttrs:0));
      else if(write)access|=WriteAttrs;
      if(deleteAccess)access|=Delete;
      // Every open takes the reparse point itself rather than its target and uses synchronous I/O;
      // FILE_DIRECTORY_FILE makes a directory open of a file fail.
      uint options=NoFollow|Synchronous|(directory?Directory:0);
      IoStatus status;
      // Share mode 7 lets others read, write and delete. "create" maps to disposition 2,
      // "open-or-create" to 3 and any other string to 1, a plain open; attribute 0x80 applies only
      // to a new file.
      int result=self?NtOpenFile(out handle,access,ref attrs,out status,7,options):NtCreateFile(out handle,access,ref attrs,out status,IntPtr.Zero,0x00000080/*FILE_ATTRIBUTE_NORMAL*/,7,create=="create"?2u:create=="open-or-create"?3u:1u,options,IntPtr.Zero,0);
      // STATUS_INVALID_PARAMETER with the no-reparse flag set leads to one retry with
      // case-insensitive lookup alone. Relative names are single leaves, so NoFollow and the Check
      // below still refuse a reparse point there.
      if(result==unchecked((int)0xC000000D) && parent!=null && !allowReparse) {
        // The handle from the failed attempt is released before the out parameter is overwritten.
        if(handle!=null)handle.Dispose();attrs.Flags=0x00000040; /*OBJ_CASE_INSENSITIVE*/
        result=self?NtOpenFile(out handle,access,ref attrs,out status,7,options):NtCreateFile(out handle,access,ref attrs,out status,IntPtr.Zero,0x00000080/*FILE_ATTRIBUTE_NORMAL*/,7,create=="create"?2u:create=="open-or-create"?3u:1u,options,IntPtr.Zero,0);
      }
      Status(result,self?"NtOpenFile":"NtCreateFile");
      // Information 2 means the object was newly created; mkdir reports this as created.
      Entry entry=new Entry{Handle=handle,IsDirectory=directory,IsRoot=root,Created=status.Information.ToInt64()==2,NetworkReadOnly=networkReadOnly};
      // For attributes-only opens the expected kind is read from the handle itself, so here only
      // devices and disallowed reparse points are rejected.
      Check(entry,attributesOnly?Query<Standard>(entry,5).Directory!=0:directory,allowReparse);
      if(privateDirectory)EnsurePrivate(entry);
      // A buffer size of 1 turns off FileStream's buffering, so each read and write reaches the
      // handle at the position Call sets.
      if(!directory&&!attributesOnly) entry.Stream=new FileStream(handle,read&&write?FileAccess.ReadWrite:write?FileAccess.Write:FileAccess.Read,1,false);
      // Clearing the local hands the handle to the entry so the finally does not dispose it; on
      // any earlier throw the finally frees the handle and all unmanaged name and descriptor
      // memory.
      handle=null;return entry;
    } finally { if(handle!=null)handle.Dispose(); if(descriptor!=IntPtr.Zero)LocalFree(descriptor); if(nameDescriptor!=IntPtr.Zero)Marshal.FreeHGlobal(nameDescriptor); if(nameStorage!=IntPtr.Zero)Marshal.FreeHGlobal(nameStorage); }
  }
  /// <summary>
  /// Reopens a directory through its own handle and compares volume and file id before and after,
  /// throwing source-location-changed if they differ. The original entry stays open, and the new
  /// one is disposed on failure.
  /// </summary>
  private static Entry Self(Entry entry,bool write,bool privateDirectory) { Identity identity=FileIdentity(entry);Entry opened=OpenNative(entry,"",true,true,write,"open",privateDirectory,false,false,false,true);try{Identity current=FileIdentity(opened);if(identity.Volume!=current.Volume||BitConverter.ToString(identity.Id)!=BitConverter.ToString(current.Id))throw new SourceFsException("source-location-changed","The directory handle identity changed while reopening it.");return opened;}catch{opened.Dispose();throw;} }
  /// <summary>
  /// Drive paths are followed through their DOS device links until they reach a hard disk volume
  /// device, whose root is opened absolutely and every later component relative to the handle
  /// before it; UNC paths go to OpenNetworkDirectory.
  /// </summary>
  private static string Absolute(string filename,bool privateDirectory,bool writable) {
    if(filename.StartsWith("\\\\",StringComparison.Ordinal))return OpenNetworkDirectory(filename,privateDirectory,writable);
    if(!Regex.IsMatch(filename,"^[A-Za-z]:\\\\") || filename.IndexOf('/')>=0 || filename.IndexOf('\0')>=0)throw new SourceFsException("unsafe-source-path","Only normalized local drive paths are source inputs.");
    // Drive letters already followed; meeting one twice means the aliases loop.
    HashSet<string> aliases=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    while(true){
      string drive=filename.Substring(0,2);if(!aliases.Add(drive))throw new SourceFsException("unsupported-source-anchoring","The local drive alias contains a cycle.");
      // 32768 characters covers the longest NT path.
      StringBuilder target=new StringBuilder(32768);if(QueryDosDeviceW(drive,target,target.Capacity)==0)throw WinError(Marshal.GetLastWin32Error(),"QueryDosDeviceW");
      // All components are validated before any open. Only the final component, or the volume root
      // when there is none, gets the requested writable and private access; each intermediate
      // handle is disposed once the next is open, and the last is added to the table.
      string link=target.ToString();if(Regex.IsMatch(link,"^\\\\Device\\\\HarddiskVolume[0-9]+$")){string[] suffix=filename.Substring(3).Split(new[]{'\\'},StringSplitOptions.RemoveEmptyEntries);foreach(string unsafeLeaf in suffix)Leaf(unsafeLeaf);Entry volume=OpenNative(null,link+"\\",true,true,suffix.Length==0&&writable,"open",suffix.Length==0&&privateDirectory,false,false,false,false);try{for(int i=0;i<suffix.Length;++i){bool last=i==suffix.Length-1;Entry next=OpenNative(volume,Leaf(suffix[i]),true,true,last&&writable,"open",last&&privateDirectory,false,false,false,false);volume.Dispose();volume=next;}string id=Add(volume);volume=null;return id;}finally{if(volume!=null)volume.Dispose();}}
      // Mapped network drives are accepted only for read-only, non-private requests and are
      // rewritten to their UNC form.
      if(GetDriveTypeW(drive+"\\")==4&&!privateDirectory&&!writable)return OpenNetworkDirectory(NetworkName(filename),false,false);
      // Any other target must be a \??\ link to another drive path, as made for substituted
      // drives.
      if(!link.StartsWith("\\??\\",StringComparison.Ordinal)||!Regex.IsMatch(link.Substring("\\??\\".Length),"^[A-Za-z]:\\\\"))throw new SourceFsException("unsupported-source-anchoring","The drive does not identify a direct local volume.");
      // With S: linked to \??\C:\data\, the path S:\a\b becomes C:\data\a\b, and the loop then
      // resolves C:.
      filename=link.Substring("\\??\\".Length).TrimEnd('\\')+"\\"+filename.Substring(3);
      // The rewritten path comes from the device link rather than the caller, so it is checked
      // again.
      if(filename.Length>32767 || filename.IndexOf('/')>=0 || filename.IndexOf('\0')>=0)throw new SourceFsException("unsafe-source-path","The local drive alias is not a normalized local path.");
    }
  }
  /// <summary>
  /// Uses UNIVERSAL_NAME_INFO (level 1), whose first field points to the string inside the same
  /// buffer, so the string is copied out before the buffer is freed.
  /// </summary>
  private static string NetworkName(string filename) {
    uint size=65536;IntPtr buffer=Marshal.AllocHGlobal((int)size);try{int result=WNetGetUniversalNameW(filename,1,buffer,ref size);if(result!=0)throw WinError(result,"WNetGetUniversalNameW");return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer));}finally{Marshal.FreeHGlobal(buffer);}
  }
  /// <summary>
  /// The server name may hold only letters, digits, dots, underscores and hyphens; the share and
  /// later components must each pass Leaf. The share root is opened through the \??\UNC\ prefix and
  /// each component relative to the previous handle.
  /// </summary>
  private static string OpenNetworkDirectory(string filename,bool privateDirectory,bool writable) {
    if(privateDirectory||writable)throw new SourceFsException("EROFS","Network source descriptors are read-only.");
    if(filename.Length>32767 || !Regex.IsMatch(filename,"^\\\\\\\\[A-Za-z0-9][A-Za-z0-9._-]*\\\\"))throw new SourceFsException("unsafe-source-path","Expected a normalized UNC share path.");
    // parts[0] is the server and parts[1] the share; \\srv\docs\a yields srv, docs, a, and fewer
    // than two parts means no share.
    string[] parts=filename.Substring(2).TrimEnd('\\').Split('\\');if(parts.Length<2)throw new SourceFsException("unsafe-source-path","Expected a UNC share name.");for(int i=1;i<parts.Length;++i)Leaf(parts[i]);
    // Marking the share root makes every child opened beneath it inherit NetworkReadOnly through
    // OpenNative.
    string path="\\??\\UNC\\"+parts[0]+"\\"+parts[1]+"\\";Entry entry=OpenNative(null,path,true,true,false,"open",false,false,false,false,false);entry.NetworkReadOnly=true;
    try{for(int i=2;i<parts.Length;++i){Entry next=OpenNative(entry,parts[i],true,true,false,"open",false,false,false,false,false);entry.Dispose();entry=next;}string id=Add(entry);entry=null;return id;}finally{if(entry!=null)entry.Dispose();}
  }
  /// <summary>
  /// Subtracts the 1601-to-1970 offset and appends two zeros, multiplying by 100 without
  /// overflowing a long. Ticks of 116444736000000015 give "1500"; exactly the epoch gives "0"
  /// rather than "000".
  /// </summary>
  private static string Time(long windowsTicks) { long unix=checked(windowsTicks-116444736000000000L); return unix==0?"0":unix+"00"; }
  /// <summary>
  /// Large numbers are returned as strings: dev is the volume serial, ino the 128-bit id in
  /// hexadecimal, and times come from Time.
  /// </summary>
  private static Dictionary<string,object> Stat(Entry entry) {
    Basic basic=Query<Basic>(entry,4);Standard standard=Query<Standard>(entry,5);Identity id=FileIdentity(entry);
    // The id bytes run least significant first, so they are reversed before formatting; bytes 01
    // 00 ... 00 become 0x000...001.
    byte[] reversed=(byte[])id.Id.Clone();Array.Reverse(reversed);string ino=BitConverter.ToString(reversed).Replace("-","");
    return new Dictionary<string,object>{{"dev",id.Volume.ToString()},{"ino","0x"+ino},{"size",standard.Eof.ToString()},{"nlink",standard.Links.ToString()},{"mtimeNs",Time(basic.Write)},{"ctimeNs",Time(basic.Change)},{"birthtimeNs",Time(basic.Creation)},{"atimeNs",Time(basic.Access)},{"directory",standard.Directory!=0},{"reparse",(basic.Attributes&0x400)!=0},{"readonly",(basic.Attributes&1)!=0}};
  }
  /// <summary>
  /// Writes pending stream data, then flushes the handle. For a directory, an unsupported-flush
  /// error is ignored only when asked and when its volume also lacks persistent ACLs; any other
  /// failure is thrown.
  /// </summary>
  private static void Flush(Entry entry, bool allowMissingPersistentAcls=false) { if(entry.Stream!=null)entry.Stream.Flush();IoStatus status;int result=NtFlushBuffersFileEx(entry.Handle,0,IntPtr.Zero,0,out status);if(result<0&&entry.IsDirectory&&allowMissingPersistentAcls){uint code=RtlNtStatusToDosError(result);if((code==1||code==50||code==87||code==120)&&!SupportsPersistentAcls(entry))return;}Status(result,"NtFlushBuffersFileEx"); }
  /// <summary>
  /// Every attribute change, deletion, rename and link goes through here, so entries beneath a UNC
  /// root are refused before any native call.
  /// </summary>
  private static void SetInfo(Entry entry,int kind,IntPtr value,uint size) { if(entry.NetworkReadOnly)throw new SourceFsException("EROFS","Network source descriptors are read-only.");IoStatus status;Status(NtSetInformationFile(entry.Handle,out status,value,size,kind),"NtSetInformationFile"); }
  /// <summary>
  /// Only the owner-write bit (0x80, octal 200) matters: mode 0644 clears read-only and 0444 sets
  /// it on a file, while directories always lose it. Zero timestamps leave times unchanged, and
  /// zero attributes become FILE_ATTRIBUTE_NORMAL because zero would also mean no change.
  /// </summary>
  private static void Chmod(Entry entry,int mode) {
    Basic basic=Query<Basic>(entry,4);Basic updated=new Basic();updated.Attributes=basic.Attributes&~0x80u;updated.Attributes=(mode&0x80)==0&&!entry.IsDirectory?updated.Attributes|1u:updated.Attributes&~1u;if(updated.Attributes==0)updated.Attributes=0x80;
    IntPtr value=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Basic)));try{Marshal.StructureToPtr(updated,value,false);SetInfo(entry,4,value,(uint)Marshal.SizeOf(typeof(Basic)));}finally{Marshal.FreeHGlobal(value);}
  }
  /// <summary>
  /// FileDispositionInformationEx (class 64) with flags 0x13: delete, POSIX semantics so the name
  /// is released without waiting for other handles, and ignore read-only. The handle needs DELETE
  /// access.
  /// </summary>
  private static void Remove(Entry entry) { IntPtr value=Marshal.AllocHGlobal(4);try{Marshal.WriteInt32(value,0x13);SetInfo(entry,64,value,4);}finally{Marshal.FreeHGlobal(value);} }
  /// <summary>
  /// dev, ino, size, link count, mtime and ctime must equal the expected record as exact strings,
  /// or source-changed is thrown before the rename; atime and birthtime are not compared.
  /// </summary>
  private static void CheckRenameSource(Entry entry,IDictionary expected) { Dictionary<string,object> current=Stat(entry);foreach(string key in new[]{"dev","ino","size","nlink","mtimeNs","ctimeNs"})if(!String.Equals(Convert.ToString(current[key]),Text(expected,key),StringComparison.Ordinal))throw new SourceFsException("source-changed","The private publication copy changed before the native rename."); }
  /// <summary>
  /// Renames (class 10) or hard-links (class 11) the source into the target directory, naming the
  /// destination relative to the target handle rather than by path.
  /// </summary>
  private static void MoveOrLink(Entry source,Entry target,string leaf,bool rename,bool replace) {
    if(source.NetworkReadOnly||target.NetworkReadOnly)throw new SourceFsException("EROFS","Network source descriptors are read-only.");
    // The buffer is at least the struct size and long enough for the name from First, without
    // terminator. On 64-bit, First is at offset 20 of a 24-byte struct, so a two-character leaf
    // needs 20+4 = 24 bytes.
    Check(target,true,false);byte[] name=Encoding.Unicode.GetBytes(Leaf(leaf));int rootOffset=(int)Marshal.OffsetOf(typeof(LinkHeader),"Root"),lengthOffset=(int)Marshal.OffsetOf(typeof(LinkHeader),"NameLength"),nameOffset=(int)Marshal.OffsetOf(typeof(LinkHeader),"First");int total=Math.Max(Marshal.SizeOf(typeof(LinkHeader)),nameOffset+name.Length);IntPtr value=Marshal.AllocHGlobal(total);
    // The buffer is zeroed so padding carries no stray bytes; NameLength counts bytes, not
    // characters.
    try{for(int i=0;i<total;++i)Marshal.WriteByte(value,i,0);Marshal.WriteByte(value,0,(byte)(replace?1:0));Marshal.WriteIntPtr(value,rootOffset,target.Handle.DangerousGetHandle());Marshal.WriteInt32(value,lengthOffset,name.Length);Marshal.Copy(name,0,IntPtr.Add(value,nameOffset),name.Length);SetInfo(source,rename?10:11,value,(uint)total);}finally{Marshal.FreeHGlobal(value);}
  }
  /// <summary>
  /// Returns up to limit names, one record per query, continuing where the previous call on this
  /// handle stopped. STATUS_NO_MORE_FILES ends the page early, so an empty array marks the end.
  /// </summary>
  private static object Entries(Entry entry,int limit) {
    if(limit<1||limit>128)throw new SourceFsException("EINVAL","Invalid native directory page size.");
    List<object> entries=new List<object>();IntPtr buffer=Marshal.AllocHGlobal(65536);
    // Records are FILE_DIRECTORY_INFORMATION: attributes at offset 56, name byte length at 60,
    // name at 64. Odd lengths or lengths past the returned bytes fail; 100 returned bytes allow 36
    // name bytes. Dot entries are skipped and not counted.
    try{while(entries.Count<limit){IoStatus status;int result=NtQueryDirectoryFile(entry.Handle,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,out status,buffer,65536,1,1,IntPtr.Zero,(byte)(entry.EnumerationStarted?0:1));entry.EnumerationStarted=true;if(result==unchecked((int)0x80000006))break;Status(result,"NtQueryDirectoryFile");long information=status.Information.ToInt64();int nameBytes=Marshal.ReadInt32(buffer,60);if(information<64 || information>65536 || nameBytes<0 || nameBytes>information-64 || (nameBytes&1)!=0)throw new SourceFsException("source-directory-broker-failed","Invalid native directory record.");string name=Marshal.PtrToStringUni(IntPtr.Add(buffer,64),nameBytes/2);if(name=="." || name=="..")continue;uint attributes=unchecked((uint)Marshal.ReadInt32(buffer,56));entries.Add(new Dictionary<string,object>{{"name",name},{"directory",(attributes&0x10)!=0},{"reparse",(attributes&0x400)!=0}});}return new Dictionary<string,object>{{"entries",entries.ToArray()}};}finally{Marshal.FreeHGlobal(buffer);} 
  }
  private static string Text(IDictionary args,string key) { return Convert.ToString(args[key]); }
  /// <summary>
  /// Absent or null keys read as false.
  /// </summary>
  private static bool Flag(IDictionary args,string key) { return args.Contains(key)&&args[key]!=null&&Convert.ToBoolean(args[key]); }
  private static long Integer(IDictionary args,string key) { return Convert.ToInt64(args[key]); }
  /// <summary>
  /// Ids returned by opens, retain, directory-self and enumerate-open must later be closed; the
  /// temporary handles of lstat, chmod-path, rename, link, unlink and rmdir are disposed before
  /// returning.
  /// </summary>
  public static object Call(string operation,IDictionary args) {
    switch(operation){case "absolute-directory":return Absolute(Text(args,"path"),Flag(args,"private"),Flag(args,"writable"));
    // The same entry gets a second id, and both must be closed before the handle is released;
    // capacity is checked here because AddReference does not check it.
    case "retain":if(Handles.Count>=4096)throw new SourceFsException("source-queue-full","Too many source descriptors are open.");Entry retained=Get(Text(args,"id"));retained.References++;return AddReference(retained);
    // With allowMissingPersistentAcls, a private create on a volume that cannot keep ACLs falls
    // back to an ordinary directory instead of failing in EnsurePrivate; exclusive makes the
    // create fail when the leaf exists.
    case "directory":Entry parent=Get(Text(args,"parent"));bool create=Flag(args,"create"),privateDirectory=Flag(args,"private");if(privateDirectory&&create&&Flag(args,"allowMissingPersistentAcls")&&!SupportsPersistentAcls(parent))privateDirectory=false;string disposition=create?Flag(args,"exclusive")?"create":"open-or-create":"open";return Add(OpenNative(parent,Leaf(Text(args,"leaf")),true,true,Flag(args,"writable"),disposition,privateDirectory,false,false,false,false));
    // mkdir never requests write or private access and reports whether this call created the
    // directory.
    case "mkdir":Entry directory=OpenNative(Get(Text(args,"parent")),Leaf(Text(args,"leaf")),true,true,false,"open-or-create",false,false,false,false,false);return new Dictionary<string,object>{{"id",Add(directory)},{"created",directory.Created}};
    case "directory-self":return Add(Self(Get(Text(args,"id")),Flag(args,"writable"),Flag(args,"private")));
    // Truncation happens after the open; if it fails the entry is disposed so no handle stays
    // outside the table.
    case "open":Entry opened=OpenNative(Get(Text(args,"parent")),Leaf(Text(args,"leaf")),false,Flag(args,"read"),Flag(args,"write"),Text(args,"create"),false,false,false,false,false);try{if(Flag(args,"truncate"))opened.Stream.SetLength(0);return Add(opened);}catch{opened.Dispose();throw;}
    case "stat":return Stat(Get(Text(args,"id")));
    // Attributes only and reparse points allowed, so a link is described itself rather than its
    // target.
    case "lstat":Entry metadata=OpenNative(Get(Text(args,"parent")),Leaf(Text(args,"leaf")),false,false,false,"open",false,true,true,false,false);try{return Stat(metadata);}finally{metadata.Dispose();}
    // A single Read at the given position may return fewer bytes than asked, as at end of file;
    // only those are encoded.
    case "read":Entry source=Get(Text(args,"id"));long position=Integer(args,"position"),length=Integer(args,"length");if(position<0||length<0||length>Chunk||source.Stream==null||!source.Stream.CanRead)throw new SourceFsException("EINVAL","Invalid native source read.");byte[] bytes=new byte[(int)length];source.Stream.Position=position;int read=source.Stream.Read(bytes,0,bytes.Length);return Convert.ToBase64String(bytes,0,read);
    // 349528 is the base64 length of 262144 bytes: 262144/3 rounded up is 87382 groups of four
    // characters. The decoded length is still checked.
    case "write":Entry target=Get(Text(args,"id"));long writePosition=Integer(args,"position");string encoded=Text(args,"bytes");if(writePosition<0||encoded.Length>349528||target.Stream==null||!target.Stream.CanWrite)throw new SourceFsException("EINVAL","Invalid native source write.");byte[] written=Convert.FromBase64String(encoded);if(written.Length>Chunk)throw new SourceFsException("EINVAL","Native source write exceeded its chunk.");target.Stream.Position=writePosition;target.Stream.Write(written,0,written.Length);return written.Length;
    case "sync":Flush(Get(Text(args,"id")),Flag(args,"allowMissingPersistentAcls"));return null;
    case "chmod":Chmod(Get(Text(args,"id")),(int)Integer(args,"mode"));return null;
    // Changes a child's attributes without data access or following a reparse point; the kind
    // Check records decides whether read-only may be set.
    case "chmod-path":Entry metadataEditable=OpenNative(Get(Text(args,"parent")),Leaf(Text(args,"leaf")),false,false,true,"open",false,true,false,false,false);try{Chmod(metadataEditable,(int)Integer(args,"mode"));}finally{metadataEditable.Dispose();}return null;
    // Only a rename requests DELETE on the source and may replace an existing target.
    case "rename":case "link":bool rename=operation=="rename";Entry movingSource=OpenNative(Get(Text(args,"parent")),Leaf(Text(args,"leaf")),false,false,false,"open",false,true,false,rename,false);try{if(rename&&args.Contains("expectedSource"))CheckRenameSource(movingSource,(IDictionary)args["expectedSource"]);MoveOrLink(movingSource,Get(Text(args,"targetParent")),Text(args,"targetLeaf"),rename,rename&&Flag(args,"replace"));}finally{movingSource.Dispose();}return null;
    // The child is opened without following reparse points, so removing a link removes the link
    // and never its target. The attributes-only open accepts either kind, so Check runs again with
    // the kind of the operation: for "unlink" a directory is refused, and for "rmdir" a file.
    case "unlink":case "rmdir":Entry removed=OpenNative(Get(Text(args,"parent")),Leaf(Text(args,"leaf")),operation=="rmdir",false,false,"open",false,true,true,true,false);try{Check(removed,operation=="rmdir",true);Remove(removed);}finally{removed.Dispose();}return null;
    // Succeeds only if that handle holds DELETE, as a writable non-root directory does.
    case "remove-handle":Remove(Get(Text(args,"id")));return null;
    // Enumeration gets a fresh reopened handle, so its scan position is not shared with the
    // directory id it came from.
    case "enumerate-open":return Add(Self(Get(Text(args,"id")),false,false));
    case "enumerate-next":return Entries(Get(Text(args,"id")),(int)Integer(args,"limit"));
    // bavail counts allocation units free to the caller and bsize is the unit size in 64 bits; 8
    // sectors of 512 bytes give 4096.
    case "statfs":IoStatus status;FullSize volume;Status(NtQueryVolumeInformationFile(Get(Text(args,"id")).Handle,out status,out volume,(uint)Marshal.SizeOf(typeof(FullSize)),7),"NtQueryVolumeInformationFile");return new Dictionary<string,object>{{"bavail",volume.CallerAvailable},{"bsize",(ulong)volume.SectorsPerUnit*volume.BytesPerSector}};
    case "close":Close(Text(args,"id"));return null;
    default:throw new SourceFsException("EINVAL","Unknown native source operation.");}
  }
  /// <summary>
  /// No capacity check here; the caller has already checked it and incremented References.
  /// </summary>
  private static string AddReference(Entry entry) { string id=Guid.NewGuid().ToString();Handles.Add(id,entry);return id; }
  /// <summary>
  /// Each distinct entry is disposed once, however many ids share it and whatever its count, and
  /// errors are ignored so one failing handle does not stop the rest.
  /// </summary>
  public static void DisposeAll() { HashSet<Entry> entries=new HashSet<Entry>(Handles.Values);Handles.Clear();foreach(Entry entry in entries)try{entry.Dispose();}catch{} }
}
