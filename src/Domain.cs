/*
 * Plain data records for tracked items and undo history. An Asset holds one file or folder's
 * original and current paths, its pending and backup targets, its stage and its last failure
 * details. PreparedCollection copies an asset's source, target, directory flag and identity when
 * it is built. XmlIgnore keeps the computed DisplayName out of XML serialization.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Microsoft.Win32;
using Forms=System.Windows.Forms;
namespace Norvetra
{
 public class Asset
 {
  /// <summary>
  /// Each new Asset gets a fresh id of 32 hex digits with no hyphens, and Original starts null.
  /// </summary>
  public string Id=Guid.NewGuid().ToString("N"),Original;
  public string Current,PendingTarget,BackupTarget;
  public string Stage="desktop";public bool Directory,ReferenceOnly,ResumeOnStart;
  public string FileIdentity,LastFailureKind,LastFailureCode,RetryDirectory;
  public DateTime LastFailureUtc;
  /// <summary>
  /// Uses Current when it is non-empty and Original otherwise; the fallback label appears only when
  /// the chosen path is null.
  /// </summary>
  [XmlIgnore]public string DisplayName=>Path.GetFileName(string.IsNullOrEmpty(Current)?Original:Current)??"资料暂不可用";
 }
 public class Theme{public string Name;public string Keywords="",Extensions="";}
 public class MoveUndo{public string Id,BeforePath;public bool WasStored;}
 public class UndoFrame{public List<MoveUndo> Moves=new List<MoveUndo>();public List<Assignment> Links,Exclusions;}
 public sealed class PreparedCollection
 {
  internal Asset Asset;
  internal int ExecuteStarted;
  public readonly string Source,Target,Identity;public readonly bool Directory,InPlace;
  internal PreparedCollection(Asset asset,string source,string target,bool inPlace=false){Asset=asset;Source=source;Target=target;Directory=asset.Directory;InPlace=inPlace;Identity=asset.FileIdentity;}
 }
}
