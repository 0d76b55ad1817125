/*
 * Holds calibration settings as plain data for XmlSerializer: a user configuration lists channels,
 * each channel lists levels and compounds, and each compound lists per-level entries. Fields
 * marked XmlAttribute are written as XML attributes, while other public fields and properties
 * become child elements. Lists and strings start non-null, so new instances can be filled
 * directly.
 */
namespace PelteTor.Chroma;

using System.Collections.Generic;
using PelteTor.DataDef;
using System.Xml.Serialization;

public class ProCalibLevelCfg
{
   [XmlAttribute("Id")]
   public int Id = 0;
   [XmlAttribute("IsOpen")]
   public bool IsOpen = false;
   [XmlAttribute("DataPath")]
   public string DataPath = "";
   /// <summary>
   /// When the XML omits an attribute, XmlSerializer leaves the field at its initializer, so Ratio
   /// and Weight stay 1.
   /// </summary>
   [XmlAttribute("Ratio")]
   public double Ratio = 1;
   [XmlAttribute("Weight")]
   public double Weight = 1;
}

public class ProCalibCompoudLevel
{
   [XmlAttribute("LevelId")]
   public int LevelId = 0;
   [XmlAttribute("RawCon")]
   public double RawCon = 0;
   [XmlAttribute("Unit")]
   public string Unit = "";
}

public class ProCalibCompoundCfg
{
   public string Name = "";
   public double RawCon = 0;
   public bool NeedCalib = true;
   /// <summary>
   /// Each entry holds a raw concentration and unit under a LevelId.
   /// </summary>
   public List<ProCalibCompoudLevel> LevelCfg = new List<ProCalibCompoudLevel>();
}


public class ProCalibChannelCfg
{
   public string Name = "";
   public List<ProCalibLevelCfg> Levels = new List<ProCalibLevelCfg>();
   public List<ProCalibCompoundCfg> Compounds = new List<ProCalibCompoundCfg>();
}

public class ProCalibUsrCfg
{
   public CalibDataType DataType;
   public bool IsApply2Path { get; set; }
   public bool ChangeIntergParam { get; set; }
   public bool ChangeDirName { get; set; } = true;
   public bool ChangeRT { get; set; }
   public bool UseMonthDir { get; set; } = true;
   public int LevelUseNum { get; set; }
   public string ApplyPath = "";
   public List<ProCalibChannelCfg> Channels = new List<ProCalibChannelCfg>();
   public bool IgnoreFirstData = true;
   public int LevelDataNum = 6;
   public bool UseD2200 = true;
   public string SeqName = "自动标定";
}

public class ProCalibStatus
{
   /// <summary>
   /// Initialized so a new status object starts with a ProcessInfo instead of null.
   /// </summary>
   public ProcessInfo ReCalibInfo { get; set; } = new ProcessInfo();
}
