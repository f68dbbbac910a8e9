/*
 * Unit tests of UploadWorker's rules with no network or server. Memory implements the Remote
 * interface over a dictionary and records each Put name; with Corrupt set it stores a damaged
 * copy. Recording builds a 40-byte synthetic recording that Completed accepts. The tests check
 * when Allowed permits uploads, what Completed needs, how Publish stages and verifies an upload,
 * and what ProcessFile deletes or keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;
// A Remote over a dictionary, standing where the worker's Transfer stands.
class Memory : UploadWorker.Remote {
 public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(); public readonly List<string> Puts = new List<string>(); public bool Corrupt;
 public bool Exists(string name) { return Files.ContainsKey(name); } public long Size(string name) { return Files[name].Length; } public Stream Get(string name) { return new MemoryStream(Files[name]); }
 /// <summary>
 /// Flipping the low bit of byte 9, which Recording leaves 0, keeps the size but changes the hash.
 /// </summary>
 public void Put(Stream data, string name) { MemoryStream m = new MemoryStream(); data.CopyTo(m); byte[] b = m.ToArray(); if (Corrupt) b[9] ^= 1; Files[name] = b; Puts.Add(name); }
 public void Rename(string from, string to) { Files[to] = Files[from]; Files.Remove(from); } public void Dispose() { }
}
public class RuleTests {
 // Header "FDSRPL", version, 0; a body; a 12-byte trailer starting with 7 and ending with 0.
 public static byte[] Recording(byte version = 1, byte body = 0) { byte[] b = new byte[40]; Encoding.ASCII.GetBytes("FDSRPL").CopyTo(b, 0); b[6] = version; b[10] = body; b[28] = 7; return b; }
 static string Hash(byte[] b) { return Convert.ToHexStringLower(SHA256.HashData(b)); }
 static bool Completed(byte[] b) { return UploadWorker.Completed(new MemoryStream(b)); }
 [Fact] public void AllowedOnlyWhileAFreshStateCountsNoPlayers() {
  // State "1000 0" is accepted for a current tick of 1000 through 5999 and rejected at 6000 or
  // before 1000 (999), so it stays fresh for less than 5000 ms.
  Assert.True(UploadWorker.Allowed("1000 0", true, 1000)); Assert.True(UploadWorker.Allowed("1000 0", true, 5999)); Assert.False(UploadWorker.Allowed("1000 0", true, 6000)); Assert.False(UploadWorker.Allowed("1000 0", true, 999));
  // A nonzero or unreadable player count rejects, while with the flag false even junk passes.
  Assert.False(UploadWorker.Allowed("1000 1", true, 1000)); Assert.False(UploadWorker.Allowed("1000 x", true, 1000)); Assert.True(UploadWorker.Allowed("junk", false, 0));
 }
 [Fact] public void CompletedNeedsHeaderAndTrailer() {
  byte[] magic = Recording(); magic[0] = (byte)'X'; byte[] open = Recording(); open[28] = 0;
  // Versions 1 and 6 pass but 0 and 7 fail, as do a bad magic, a trailer starting with 0 and a
  // 19-byte prefix.
  Assert.True(Completed(Recording(1))); Assert.True(Completed(Recording(6))); Assert.False(Completed(magic)); Assert.False(Completed(Recording(0))); Assert.False(Completed(Recording(7))); Assert.False(Completed(open)); Assert.False(Completed(Recording()[..19]));
 }
 [Fact] public void PublishGoesThroughAVerifiedTemporaryName() {
  byte[] b = Recording(); Memory remote = new Memory(); UploadWorker.Publish(remote, new MemoryStream(b), "/r/a.fdsr", b.Length, Hash(b));
  // Exactly one Put goes to the name with the content hash and ".uploading", and only the final
  // name remains after the rename.
  Assert.Equal(new[] { "/r/a.fdsr." + Hash(b) + ".uploading" }, remote.Puts); Assert.Equal(new[] { "/r/a.fdsr" }, remote.Files.Keys); Assert.Equal(b, remote.Files["/r/a.fdsr"]);
  // Publishing identical content again makes no further Put.
  UploadWorker.Publish(remote, new MemoryStream(b), "/r/a.fdsr", b.Length, Hash(b)); Assert.Single(remote.Puts);
  byte[] other = Recording(2); Assert.Equal("Remote name collision", Assert.Throws<IOException>(() => UploadWorker.Publish(remote, new MemoryStream(other), "/r/a.fdsr", other.Length, Hash(other))).Message);
  // When the stored copy does not verify, the final name is never created.
  Memory corrupt = new Memory { Corrupt = true }; Assert.Equal("Remote verification failed", Assert.Throws<IOException>(() => UploadWorker.Publish(corrupt, new MemoryStream(b), "/r/a.fdsr", b.Length, Hash(b))).Message); Assert.False(corrupt.Exists("/r/a.fdsr"));
 }
 [Fact] public void ProcessFileReceiptsThenDeletes() {
  string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.fdsr"); byte[] b = Recording(); File.WriteAllBytes(file, b); File.WriteAllText(file + ".upload.ready", ""); Memory remote = new Memory();
  Assert.True(UploadWorker.ProcessFile(file, "/r/a.fdsr", () => remote)); Assert.Equal(b, remote.Files["/r/a.fdsr"]);
  // The receipt holds "hash size" and the remote path, each ended by CRLF, where 40 is the
  // recording's length.
  Assert.Equal(Hash(b) + " 40\r\n/r/a.fdsr\r\n", File.ReadAllText(file + ".upload.receipt")); Assert.False(File.Exists(file)); Assert.False(File.Exists(file + ".upload.ready"));
 }
 [Fact] public void ProcessFileKeepsWhatMustStay() {
  string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.fdsr"); File.WriteAllBytes(file, Recording()); File.WriteAllText(file + ".upload.ready", ""); File.WriteAllText(file + ".keep", "");
  // A .keep file makes ProcessFile return false, while a 30-byte file without its trailer throws
  // and leaves the file and its marker in place.
  Assert.False(UploadWorker.ProcessFile(file, "/r/a.fdsr", () => new Memory())); File.Delete(file + ".keep"); File.WriteAllBytes(file, Recording()[..30]);
  Assert.Throws<IOException>(() => UploadWorker.ProcessFile(file, "/r/a.fdsr", () => new Memory())); Assert.True(File.Exists(file)); Assert.True(File.Exists(file + ".upload.ready"));
 }
}
