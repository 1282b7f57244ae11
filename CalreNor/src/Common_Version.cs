/*
 * Defines the settings of a backup schedule and the records that describe backed-up files and
 * their stored versions. Schedule is an ordinary instance whose getters fill in defaults at read
 * time. Its three destination paths are built from the root of DBConn.DB_Path, so they follow any
 * later change to that static. Files_List pairs a file name with its LP name, and Files_Collection
 * adds a catalog ID, an extension and a path ID. File_Versions extends Files_Collection with where
 * and how one version was stored. The record classes only hold values set through their
 * constructors or properties.
 */
using System;

namespace CalreNor
{
  public class Schedule
{
private string _BackupLocation;
public string BackupLocation
{
  // Reads "1000" whenever the stored value is null or empty, including after an explicit set to
  // "", so this getter never returns null or "".
  get => string.IsNullOrEmpty(_BackupLocation) ? "1000" : _BackupLocation; 
  set => _BackupLocation = value;
}
private bool _BackupLoc_Server;
public bool BackupLoc_Server
{
  get => _BackupLoc_Server;
  set => _BackupLoc_Server = value;
}

private bool _BackupLoc_LocalMirror;
public bool BackupLoc_LocalMirror
{
  get => _BackupLoc_LocalMirror;
  set => _BackupLoc_LocalMirror = value;
}

private bool _BackupLoc_CloudService;
public bool BackupLoc_CloudService
{
  get => _BackupLoc_CloudService;
  set => _BackupLoc_CloudService = value;
}

private bool _BackupLoc_Copy2Disk;
public bool BackupLoc_Copy2Disk
{
  get => _BackupLoc_Copy2Disk;
  set => _BackupLoc_Copy2Disk = value;
}

private string _LocalMirror_Path;
public string LocalMirror_Path
{
  // Builds the default from the first three characters of DBConn.DB_Path, e.g. "D:\Backup\" gives
  // "D:\LocalMirror". DB_Path must then hold at least three characters; with its initial "",
  // Substring throws ArgumentOutOfRangeException. CloudServices_Path and Copy2Disk_Path below
  // follow the same rule.
  get => string.IsNullOrEmpty(_LocalMirror_Path) ? DBConn.DB_Path.Substring(0, 3) + "LocalMirror" : _LocalMirror_Path;
  set => _LocalMirror_Path = value;
}

private string _CloudServices_Path;
public string CloudServices_Path
{
  get => string.IsNullOrEmpty(_CloudServices_Path) ? DBConn.DB_Path.Substring(0, 3) + "CloudServices" : _CloudServices_Path;
  set => _CloudServices_Path = value;
}

private string _Copy2Disk_Path;
public string Copy2Disk_Path
{
  get => string.IsNullOrEmpty(_Copy2Disk_Path) ? DBConn.DB_Path.Substring(0, 3) + "CopyToDisk" : _Copy2Disk_Path;
  set => _Copy2Disk_Path = value;
}

private string _Filepath;
public string Filepath
{
  get => _Filepath;
  set => _Filepath = value;
}

private int _EncryptMethod;
public int EncryptMethod
{
  get => _EncryptMethod;
  set => _EncryptMethod = value;
}

private int _StoreMethod;
public int StoreMethod
{
  get => _StoreMethod;
  set => _StoreMethod = value;
}

private int? _FileSelection;
public int FileSelection
{
  // The nullable backing field is null only before the first set, so the property reads 0 until
  // then and afterwards returns what was stored.
  get => _FileSelection ?? 0;
  set => _FileSelection = value;
}

private int _PatchMode;
public int PatchMode
{
  get => _PatchMode;
  set => _PatchMode = value;
}

private int _PatchNumber;
public int PatchNumber
{
  get => _PatchNumber;
  set => _PatchNumber = value;
}

private int _PatchThreshold;
public int PatchThreshold
{
  get => _PatchThreshold;
  set => _PatchThreshold = value;
}

private int _SizeLimitSessionQuota;
public int SizeLimitSessionQuota
{
  get => _SizeLimitSessionQuota;
  set => _SizeLimitSessionQuota = value;
}

private bool _isKLV;
public bool isKLV
{
  get => _isKLV;
  set => _isKLV = value;
}
}

public class Files_List 
{ private string _Filename;
   public string Filename
    {
      get => _Filename;
      set => _Filename = value;
    }
   private string _LPFilename;
   public string LPFilename
	{
      get => _LPFilename;
      set => _LPFilename = value;
    }

    public Files_List(){}
	public Files_List(string sFName, string sLPFName)
	{
		Filename = sFName;
		LPFilename = sLPFName;
	}
}

public class  Files_Collection 
{
   private long _CatID;
   public long CatID
{
  get => _CatID;
  set => _CatID = value;
}
  private string _Filename;
    public string Filename
    {
      get => _Filename;
      set => _Filename = value;
    }
  private string _Extension;
    public string Extension
    {
      get => _Extension;
      set => _Extension = value;
    }
  private long _LPathID;
  public long LPathID
{
  get => _LPathID;
  set => _LPathID = value;
}
private string _LPFilename;
    public string LPFilename
    {
      get => _LPFilename;
      set => _LPFilename = value;
    }

	public Files_Collection() {}
	public Files_Collection(long lngCatID, string sFName, string sExtension, long lngLPathID, string sLPFName)
	{
		CatID = lngCatID;
		Filename = sFName;
		Extension = sExtension;
		LPathID = lngLPathID;
		LPFilename = sLPFName;
	}
}

/// <summary>
/// Inherits the catalog fields from Files_Collection and adds storage details. Its full constructor
/// sets every field except Remarks, which stays null until assigned.
/// </summary>
public class File_Versions : Files_Collection
{
  private string _Storename;
  public string Storename
  {
    get => _Storename;
    set => _Storename = value;
  }

  private string _Subfolder;
  public string Subfolder
  {
    get => _Subfolder;
    set => _Subfolder = value;
  }

  private long _PrepSize;
  public long PrepSize
  {
    get => _PrepSize;
    set => _PrepSize = value;
  }

  /// <summary>
  /// Unlike Schedule.BackupLocation, this property has no default and returns null when unset.
  /// </summary>
  private string _BackupLocation;
public string BackupLocation
{
    get => _BackupLocation;
    set => _BackupLocation = value;
}

private string _Remarks;
public string Remarks
{
    get => _Remarks;
    set => _Remarks = value;
}

private DateTime _DateStamp;
public DateTime DateStamp
{
  get => _DateStamp;
  set => _DateStamp = value;
}

private string _Patch;
public string Patch
{
    get => _Patch;
    set => _Patch = value;
}

private string _PatchName;
public string PatchName
{
    get => _PatchName;
    set => _PatchName = value;
}

private string _FullPFolder;
public string FullPFolder
    {
        get => _FullPFolder;
        set => _FullPFolder = value;
    }

private string _BasePatchName;
public string BasePatchName
{
    get => _BasePatchName;
    set => _BasePatchName = value;
}

	public File_Versions() {}
	/// <summary>
	/// Arguments fill the inherited catalog properties first and then the storage ones in
	/// declaration order; sBkupLoc goes to BackupLocation and dt to DateStamp.
	/// </summary>
	public File_Versions(long lngCatID, string sFilename, string sExtension, long lngLPathID, string sLPFilename, 
		string sStorename, long lngPrepSize, string sSubfolder ,string sBkupLoc, DateTime dt, string sPatch, string sPatchName, string sFullPFolder, string sBasePatchName)
	{
		CatID = lngCatID;
		Filename = sFilename;
		Extension = sExtension;
		LPathID = lngLPathID;
		LPFilename =  sLPFilename;
		Storename = sStorename;
		PrepSize = lngPrepSize;
		Subfolder = sSubfolder;
		BackupLocation = sBkupLoc;
		DateStamp = dt;
		Patch = sPatch;
		PatchName = sPatchName;
		FullPFolder = sFullPFolder;
		BasePatchName = sBasePatchName;
	}

}
}
