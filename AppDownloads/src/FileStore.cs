/*
 * Gives each download a private spool folder inside the target directory, named from a fresh GUID
 * token. A JSON record in the data folder's registry stores the directory, spool path, token and
 * process id. The finished transfer file is moved out of the spool under a free name. Removal
 * checks the record against the disk before deleting anything, so it only removes a spool that
 * still matches its record exactly.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App.Resources;

namespace App.Downloads{internal sealed partial class DownloadManager:IDisposable{
sealed partial class FileStore:IDisposable{readonly string directory,spool,record,token;readonly Dictionary<string,object>entry;
 public string TransferPath{get{return Path.Combine(spool,StringTable.GetString677());}}
 public FileStore(string data,string directory){
  this.directory=Path.GetFullPath(directory);token=Guid.NewGuid().ToString(StringTable.GetEntry13());
  spool=Path.Combine(this.directory,StringTable.GetString678()+token+StringTable.GetString679());
  string registry=Path.Combine(data,StringTable.GetString680());CreateSecureDirectory(registry);
  record=Path.Combine(registry,token+StringTable.GetEntry198());
  entry=new Dictionary<string,object>{{StringTable.GetString681(),this.directory},{StringTable.GetString682(),spool},{StringTable.GetString683(),token},{StringTable.GetString684(),Process.GetCurrentProcess().Id}};
  // The record is saved before the spool exists, so a crash after this point still leaves a way to
  // find the folder. An existing spool path is treated as an error and never reused.
  SaveEntry();if(Directory.Exists(spool))throw new IOException(StringTable.GetString685());Directory.CreateDirectory(spool);File.WriteAllText(Path.Combine(spool,StringTable.GetString686()),token);
  try{File.SetAttributes(spool,File.GetAttributes(spool)|FileAttributes.Hidden);}catch(IOException){}catch(UnauthorizedAccessException){}catch(NotSupportedException){}}
 void SaveEntry(){File.WriteAllText(record,new JavaScriptSerializer().Serialize(entry));}
 /// <summary>
 /// Tries the name first, then numbered variants, up to 1000 in all. An IOException is rethrown
 /// when the destination does not exist, because then the move failed for another reason than a
 /// name collision.
 /// </summary>
 public string Commit(string name)
 {string stem=Path.GetFileNameWithoutExtension(name),extension=Path.GetExtension(name);for(int i=0;i<1000;i++){string destination=Path.Combine(directory,i==0?name:stem+StringTable.GetString687()+i+StringTable.GetEntry69()+extension);try{File.Move(TransferPath,destination);return destination;}catch(IOException){if(!File.Exists(destination)&&!Directory.Exists(destination))throw;}}throw new IOException(StringTable.GetString688());}
 // True only when owned spool and record are both gone. Therefore dispose can retry.
 public bool Cleanup(){bool removed=TryRemoveSpool(record,entry,true);if(!removed){entry[StringTable.GetString684()]=0;try{SaveEntry();}catch(IOException){}catch(UnauthorizedAccessException){}}return removed;}public void Dispose(){Cleanup();}
 static bool TryRemoveSpool(string record,Dictionary<string,object>entry,bool isOwner)
 {try{
   string tokenText=Convert.ToString(entry[StringTable.GetString683()]);
   string owner=Path.GetFullPath(Convert.ToString(entry[StringTable.GetString681()]));
   string candidate=Path.GetFullPath(Convert.ToString(entry[StringTable.GetString682()]));
   // The spool path must be rebuilt from the stored directory and token, ignoring case, so a
   // changed record cannot point the deletion somewhere else.
   if(!Regex.IsMatch(tokenText,StringTable.GetString689())||!string.Equals(candidate,Path.Combine(owner,StringTable.GetString678()+tokenText+StringTable.GetString679()),StringComparison.OrdinalIgnoreCase))return false;
   if(!isOwner)
   {
    int worker=Convert.ToInt32(entry[StringTable.GetString684()]);
    if(worker>0)
    {
     // ArgumentException means no process has that id, so removal goes on. Any other error counts
     // as still in use.
     try{using(var process=Process.GetProcessById(worker))if(!process.HasExited)return false;}
     catch(ArgumentException){}
     catch{return false;}
    }
   }
   // A missing spool clears the record only while the owning directory is still there.
   if(!Directory.Exists(candidate)){if(!Directory.Exists(owner))return false;File.Delete(record);return true;}
   // Folders that are reparse points or hold subfolders are never removed.
   if((File.GetAttributes(candidate)&FileAttributes.ReparsePoint)!=0||Directory.GetDirectories(candidate).Length!=0)return false;
   string truth=Path.Combine(candidate,StringTable.GetString686());
   if(!File.Exists(truth)){if(Directory.GetFileSystemEntries(candidate).Length!=0)return false;Directory.Delete(candidate,false);File.Delete(record);return true;}
   // The marker file must hold exactly this token.
   if(File.ReadAllText(truth)!=tokenText)return false;
   string[]files=Directory.GetFiles(candidate);
   // Nothing is deleted unless every file is a plain file whose name matches the allowed pattern.
   foreach(string item in files){if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0||!Regex.IsMatch(Path.GetFileName(item),StringTable.GetString690(),RegexOptions.IgnoreCase))return false;}
   foreach(string item in files){if(item!=truth)File.Delete(item);}
   File.Delete(truth);
   Directory.Delete(candidate,false);
   File.Delete(record);
   return true;
  }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}catch{return false;}
 }
}
}}
