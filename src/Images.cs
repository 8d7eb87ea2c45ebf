/*
 * Turns a release archive into an unpacked image directory named after the release digest, and
 * rechecks such directories later. Members screens the zip entries. Inventory matches them one to
 * one against package-manifest.json and, for the overpass adapter, rewrites the runtime.json
 * placeholders with paths for this machine. The resulting Index holds the digest each extracted
 * file must have. Prepare extracts into a staging folder, copies the CLAP into scan, runs
 * VerifyTree and, for overpass, the embedded PowerShell validator, then moves staging into the
 * store; Verify repeats the inventory and tree check on an existing image.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DorvoTix;

internal sealed class Images
{
    private readonly ManagerHome home;
    private readonly Repository repo;
    public Images(ManagerHome home, Repository repo)
    {
        this.home=home; this.repo=repo;
    }
    /// <summary>
    /// The digest is checked before it is used as a directory name, so it becomes exactly one path
    /// segment under images.
    /// </summary>
    internal string PathFor(Product p,string digest)
    {
        Contract.Require(Contract.IsDigest(digest),"Invalid image identity.");
        return Path.Combine(home.Data(p),"images",digest);
    }
    private static byte[] ReadSmall(ZipArchiveEntry e)
    {
        // Only entries from 1 byte up to 2 MiB are read, which bounds the buffer
        // allocated next.
        Contract.Require(e.Length>0&&e.Length<=Contract.MaxDocument,"Package document too large.");
        using Stream s=e.Open();var bytes=new byte[(int)e.Length];
        // ReadExactly fails on a short stream, and the extra ReadByte fails if the entry
        // decompresses to more bytes than it declares.
        s.ReadExactly(bytes); Contract.Require(s.ReadByte()==-1,"Unexpected entry length.");
        return bytes;
    }
    private static Dictionary<string,ZipArchiveEntry> Members(ZipArchive z)
    {
        long declared=0;var names=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        // Archives must hold between 1 and 4096 entries.
        Contract.Require(z.Entries.Count>0&&z.Entries.Count<=4096,"Invalid package file count.");
        foreach(ZipArchiveEntry e in z.Entries)
        {
            // The upper 16 bits of the external attributes hold a Unix mode; 0xF000 keeps its
            // file-type bits, and only none (0), directory (0x4000) or regular file (0x8000) pass.
            int type=(e.ExternalAttributes>>16)&0xF000;
            Contract.Require((e.ExternalAttributes&0x400)==0&&(type==0||type==0x4000||type==0x8000),"Linked or special package entry.");
            bool dir=e.FullName.EndsWith('/');
            string canonical=Contract.EntryPath(dir?e.FullName[..^1]:e.FullName);
            // Directory entries must be empty and are not added to the map; only files are
            // extracted.
            if(dir)Contract.Require(e.Length==0,"Invalid archive directory.");
            else
            {
                // checked throws OverflowException instead of wrapping if the declared sizes
                // overflow a long.
                declared=checked(declared+e.Length);
                // Declared file sizes may total at most 1 GiB, and two names that differ only in
                // case are rejected as duplicates.
                Contract.Require(e.Length>=0&&declared<=Contract.MaxUnpacked&&names.TryAdd(canonical,e),"Invalid package inventory.");
            }
        }
        return names;
    }
    private Index Inventory(Product p,Dictionary<string,ZipArchiveEntry> entries)
    {
        Contract.Require(entries.TryGetValue("package-manifest.json",out var manifestEntry),"Missing package inventory.");
        byte[] packageManifestBytes=ReadSmall(manifestEntry!); Contract.Parse<JsonElement>(packageManifestBytes);
        JsonObject root=JsonNode.Parse(packageManifestBytes)!.AsObject();
        Contract.Require((int?)root["schemaVersion"]==1,"Unsupported package inventory.");JsonArray files=root["files"]!.AsArray();
        var found=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(JsonNode? n in files)
        {
            string path=Contract.EntryPath((string?)n!["path"]),hash=(string?)n["sha256"]!;
            // Each listed path needs a valid digest, must not repeat, and must match an archive
            // entry whose raw name equals the canonical path exactly, including case.
            Contract.Require(path!="package-manifest.json" && Contract.IsDigest(hash)&&found.TryAdd(path,hash)&&entries.TryGetValue(path,out ZipArchiveEntry? e)&&e.FullName==path,"Invalid inner package inventory.");
        }
        // Together with the per-file checks this makes the manifest and the archive's files a
        // one-to-one match, with only the manifest itself unlisted, and requires the CLAP to be
        // among them.
        Contract.Require(entries.Count==found.Count+1 && found.ContainsKey(p.Clap),"Package is not a closed product image.");
        byte[]? patched=null;
        if(p.Adapter=="overpass")
        {
            // The indexer throws KeyNotFoundException if an overpass package has no runtime.json.
            byte[] runtime=ReadSmall(entries["runtime.json"]);
            Contract.Require(Contract.Digest(runtime)==found["runtime.json"],"Runtime configuration hash mismatch.");
            Contract.Parse<JsonElement>(runtime);
            JsonObject r=JsonNode.Parse(runtime)!.AsObject();
            Contract.Require((string?)r["runtimeDirectory"]=="@galdevel/user-runtime","Expected a portable signed runtime configuration.");
            // Placeholders are rewritten only after the signed bytes match the manifest digest, so
            // only a verified file is ever patched.
            r["runtimeDirectory"]=home.RuntimeData;
            if(r["world"] is JsonObject world)
            {
                Contract.Require((string?)world["clientExe"]=="@galdevel/vrchat" && (string?)world["logDirectory"]=="@galdevel/vrchat-logs","Nonportable world configuration.");
                world["clientExe"]=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Steam","steamapps","common","VRChat","VRChat.exe");
                // With a sandbox the log folder sits under the sandbox; otherwise it sits under
                // the parent of home.User.
                world["logDirectory"]=home.Sandbox is null?Path.Combine(Path.GetDirectoryName(home.User)!,"LocalLow","VRChat","VRChat"):Path.Combine(home.Sandbox,"LocalLow","VRChat","VRChat");
            }
            // The patched bytes get a new digest, and it replaces the old one in the index and in
            // the manifest tree, so the receipt describes what goes on disk.
            patched=JsonSerializer.SerializeToUtf8Bytes(r);found["runtime.json"]=Contract.Digest(patched);
            files.Single(n=>(string?)n!["path"]=="runtime.json")!["sha256"]=found["runtime.json"];
        }
        // The manifest is rewritten only when runtime.json changed, and its own digest joins the
        // index, so VerifyTree can check it like any other payload file.
        byte[] receipt=patched is null?packageManifestBytes:JsonSerializer.SerializeToUtf8Bytes(root);found.Add("package-manifest.json",Contract.Digest(receipt));
        return new(found,receipt,patched);
    }
    private static void VerifyTree(string directory,Index index,Product p,FileLeases? leases=null)
    {
        // A lease digest is used when one is returned; if leases is null or returns null, the file
        // is opened and hashed directly.
        string Hash(string v)=> leases?.Digest(v)??((Func<string>)(()=>{using FileStream z=File.OpenRead(v);return Contract.Digest(z);}))();
        string payload=Path.Combine(directory,"payload");Disk.Plain(directory);
        // Equal counts, plus a hash lookup that must succeed for every file, mean each indexed
        // path exists exactly once.
        string[] actual=Disk.Files(payload).ToArray();Contract.Require(actual.Length==index.Hashes.Count,"Image file count mismatch.");
        foreach(string file in actual)
        {
            string relative=Path.GetRelativePath(payload,file).Replace('\\','/');
            Contract.Require(index.Hashes.TryGetValue(relative,out var hash)&&Hash(file)==hash,"Image verification failed: "+relative);
        }
        // Single throws unless scan holds exactly one file, and that file must be the CLAP with
        // the indexed digest.
        string scan=Disk.Files(Path.Combine(directory,"scan")).Single();
        Contract.Require(Path.GetFileName(scan)==p.Clap && Hash(scan)==index.Hashes[p.Clap],"Scanned CLAP differs from verified payload.");
    }
    private void ValidateLegacy(string payload)
    {
        using Stream? s=Assembly.GetExecutingAssembly().GetManifestResourceStream("LegacyValidator.ps1")!;
        // The tool file name carries the digest of the embedded script, so a changed script gets a
        // new file instead of reusing an old one.
        using var m=new MemoryStream();s.CopyTo(m);var script=m.ToArray();string hash=Contract.Digest(script);
        string tool=Path.Combine(home.Data(home.Product("audio.galdevel.overpass")),"tools","validate-"+hash+".ps1");
        if(Disk.Attr(tool)is null)Disk.Write(tool,script,replace:false);
        // The stream stays open until the method returns, and FileShare.Read refuses writers, so
        // the file checked against the embedded digest is the one PowerShell runs.
        Disk.Plain(tool);using var stream=new FileStream(tool,FileMode.Open,FileAccess.Read,FileShare.Read);
        Contract.Require(Contract.Digest(stream)==hash,"Invalid trusted installer validator.");
        var psi=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        foreach(string arg in new[]{"-NoLogo","-NoProfile","-NonInteractive","-File",tool,"-Package",payload,"-ValidateOnly"})psi.ArgumentList.Add(arg);
        psi.Environment["PSModulePath"]=Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","Modules");psi.Environment["LOCALAPPDATA"]=home.User;psi.Environment["OVERPASS_RUNTIME_DIR"]=home.RuntimeData;
        using Process process=Process.Start(psi)??throw new ManagerError("Cannot run the trusted package validator.");
        // Both pipes are drained at once, before waiting, so a full output buffer cannot stall the
        // child.
        Task<string> output=process.StandardOutput.ReadToEndAsync(),error=process.StandardError.ReadToEndAsync();
        // On timeout the whole process tree is killed.
        if(!process.WaitForExit(60000)){process.Kill(true);throw new ManagerError("Overpass validation timed out.");}
        Task.WaitAll(output,error);if(process.ExitCode!=0)
        {
            if(home.Sandbox is not null)
            {
                string diagnostic=error.Result+"\n"+output.Result;
                // Up to 3000 characters of stderr followed by stdout are kept for diagnosis.
                Disk.Write(Path.Combine(home.Sandbox,"validator-error.txt"),Encoding.UTF8.GetBytes(diagnostic[..Math.Min(3000,diagnostic.Length)]),replace:true);
            }
            throw new ManagerError("Overpass hash/ABI/runtime validation failed; no release activated.");
        }
    }
    internal void Verify(Product p,Release release,FileLeases? leases=null)
    {
        string archive=repo.Archive(p,release);Disk.Plain(archive);
        using var file=File.OpenRead(archive);Repository.VerifyArchive(file,release);
        using var zip=new ZipArchive(file,ZipArchiveMode.Read);
        // The index is rebuilt from the archive, including the runtime.json patch, so the stored
        // image is compared with the same expected digests Prepare used.
        VerifyTree(PathFor(p,release.Sha256),Inventory(p,Members(zip)),p,leases);
    }
    internal string Prepare(Product p,Release release)
    {
        string store=PathFor(p,release.Sha256);Disk.Plain(store);
        // An existing store directory is returned as it is, without being verified again.
        if(Directory.Exists(store))return store;
        // Staging gets a random name beside the store, so the final Move stays within one parent
        // folder.
        string parent=Path.GetDirectoryName(store)!;Disk.Dir(parent);string staging=Path.Combine(parent,".stage-"+Guid.NewGuid().ToString("N"));Disk.Dir(staging);
        try
        {
            string archive=repo.Archive(p,release);Disk.Plain(archive);
            using (var file=File.OpenRead(archive))
            {
                Repository.VerifyArchive(file,release);using var zip=new ZipArchive(file,ZipArchiveMode.Read);
                var entries=Members(zip);Index index=Inventory(p,entries);
                string payload=Path.Combine(staging,"payload");Disk.Dir(payload);
                foreach(var(relative,entry)in entries)
                {
                    string target=Path.Combine(payload,relative);Disk.CheckPathBelow(payload,target);Disk.Dir(Path.GetDirectoryName(target)!);
                    // CreateNew fails if the target already exists rather than overwriting it.
                    using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None);
                    if(relative=="runtime.json" && index.Runtime is not null)output.Write(index.Runtime);
                    else if(relative=="package-manifest.json")output.Write(index.Receipt);
                    else
                    {
                        using Stream s=entry.Open();var buffer=new byte[65536];long remaining=entry.Length;
                        // Copying stops at the declared length, and a stream that ends early
                        // throws EndOfStreamException.
                        while(remaining>0){int read=s.Read(buffer,0,(int)Math.Min(remaining,buffer.Length));if(read==0)throw new EndOfStreamException();output.Write(buffer,0,read);remaining-=read;}
                        Contract.Require(s.ReadByte()==-1,"Unexpected decompressed file size.");
                    }
                    // Flush(true) also flushes the operating system buffers to disk.
                    output.Flush(true);
                }
                string scan=Path.Combine(staging,"scan");Disk.Dir(scan);
                using (var src=File.OpenRead(Path.Combine(payload,p.Clap)))using(var dst=new FileStream(Path.Combine(scan,p.Clap),FileMode.CreateNew,FileAccess.Write,FileShare.None)){src.CopyTo(dst);dst.Flush(true);}
                VerifyTree(staging,index,p);
                if(p.Adapter=="overpass")ValidateLegacy(payload);
                // staging no longer exists after a successful move, so the finally block deletes
                // only staging left by a failure.
                Disk.Move(staging,store,false);
                return store;
            }
        }finally{if(Directory.Exists(staging)){Disk.CheckPathBelow(parent,staging);Disk.Plain(staging);Disk.Files(staging).Count();Directory.Delete(staging,true);}}
    }
    /// <summary>
    /// Hashes maps each relative payload path to the digest its written bytes must have; Receipt
    /// holds the manifest bytes to write, and Runtime holds the patched runtime.json, or null when
    /// it was not patched.
    /// </summary>
    private sealed record Index(Dictionary<string,string> Hashes,byte[] Receipt,byte[]? Runtime);
}
