/*
 * Starts, controls and reports on downloads, writing each reply as JSON into the results folder.
 * PostValueAsync serializes a value to a temporary file and then swaps it into the final name. It
 * retries on I/O or access errors and holds replyGate, so only one reply is written at a time.
 * StartOfficialAsync keeps a session in officialDownloads only while it runs, and
 * ControlOfficialAsync finds that session by a request field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using App.Resources;

namespace App.Downloads {
    internal sealed partial class DownloadManager : IDisposable {
        /// <summary>
        /// Returns false without publishing if the id is released or valid fails; both are checked
        /// again after serializing, so a release during the write is not committed.
        /// </summary>
        private async Task<bool> PostValueAsync(string id,object value,Func<bool> valid) {
            await replyGate.WaitAsync();
            var final=Path.Combine(results,id+StringTable.GetEntry198());var temp=final+StringTable.GetEntry197();var committed=false;try{
                // At most 10 attempts with 30 ms pauses, giving up after roughly 300 ms of waiting
                // plus write time.
                for(int i=0;i<10;i++){if(IsReleased(id)||valid!=null&&!valid())return false;try{
                    File.WriteAllText(temp,json.Serialize(value),new UTF8Encoding(false));
                    if(IsReleased(id)||valid!=null&&!valid()) return false;
                    if(File.Exists(final))File.Replace(temp,final,null); else File.Move(temp,final);
                    committed=true;return true;
                }catch(IOException){}catch(UnauthorizedAccessException){}await Task.Delay(30);}return false;}
            finally{
                // A failed temporary delete leaves the id queued in temporaryCleanup.
                if(!committed&&!TryDeleteFile(temp))temporaryCleanup.Add(id);
                // For a released id, result files are removed; the id stays in cleanup only if
                // deletion fails, and the gate is freed after this cleanup.
                if(IsReleased(id)){cleanup.Add(id);if(DeleteResultFiles(id))cleanup.Remove(id);}replyGate.Release();
            }
        }
        private async Task StartOfficialAsync(string id,Dictionary<string,object> request){
            string url=GetStringOrDefault(request,StringTable.GetString697(),StringTable.GetEntry74()),directory=Path.GetFullPath(GetStringOrDefault(request,StringTable.GetString681(),StringTable.GetEntry74()));
            // Requires an absolute URL whose scheme and host equal fixed table values, with no
            // user info, an existing directory and an id not already running.
            Uri uri;if(!Uri.TryCreate(url,UriKind.Absolute,out uri)||uri.Scheme!=StringTable.GetEntry236()||uri.Host!=StringTable.GetEntry266()||uri.UserInfo.Length!=0||!Directory.Exists(directory)||officialDownloads.ContainsKey(id))throw new InvalidDataException();
            // The last flag is true unless that field matches another table value; the finally
            // frees the id even when Run throws.
            var download=new DownloadSession(this,id,url,directory,GetStringOrDefault(request,StringTable.GetString762(),StringTable.GetEntry74()),GetStringOrDefault(request,StringTable.GetString699(),StringTable.GetEntry74()).Equals(StringTable.GetEntry254(),StringComparison.OrdinalIgnoreCase),GetStringOrDefault(request,StringTable.GetString700(),StringTable.GetEntry74()).Equals(StringTable.GetEntry254(),StringComparison.OrdinalIgnoreCase),!(GetStringOrDefault(request,StringTable.GetString763(),StringTable.GetEntry254()).Equals(StringTable.GetString564(),StringComparison.OrdinalIgnoreCase)));officialDownloads.Add(id,download);try{await download.Run();}finally{officialDownloads.Remove(id);download.Dispose();}
        }
        private async Task ControlOfficialAsync(string id,Dictionary<string,object> request){
            DownloadSession download=null;bool ok=officialDownloads.TryGetValue(GetStringOrDefault(request,StringTable.GetEntry251(),StringTable.GetEntry74()),out download)&&download.Control(GetStringOrDefault(request,StringTable.GetEntry123(),StringTable.GetEntry74()));
            // download may be set even when Control returned false, so the wait still happens.
            if(download!=null&&GetStringOrDefault(request,StringTable.GetEntry123(),StringTable.GetEntry74())==StringTable.GetEntry257())await download.Completion;
            await PostValueAsync(id,new StatusValue<string,bool>(StringTable.GetEntry65(),ok),null);}
    }
}
