/*
 * Moves finished replay recordings from a local queue folder to an SFTP, FTP or FTPS server while
 * a parent process runs. Settings come from the Upload section of an INI file beside the
 * executable. Main picks each recording that has a ready marker, ProcessFile checks and hashes it,
 * and Publish uploads it under a temporary name, verifies size and hash, then renames it. Only
 * after that is a receipt written and the local file deleted through the same handle that was
 * hashed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using WinSCP;
internal class UploadWorker {
 static string root;
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern uint GetPrivateProfileString(string section, string key, string fallback, StringBuilder value, uint size, string file);
 [DllImport("kernel32.dll")] public static extern ulong GetTickCount64();
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
 [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref byte info, uint size);
 public interface Remote : IDisposable { bool Exists(string name); long Size(string name); void Put(Stream data, string name); Stream Get(string name); void Rename(string from, string to); }
 public static string Hash(Stream stream) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
 /// <summary>
 /// When the 4096-char buffer truncates, the API returns 4095, so that count throws instead of
 /// returning a cut-off value.
 /// </summary>
 static string Read(string key, string fallback) { StringBuilder value = new StringBuilder(4096); uint n = GetPrivateProfileString("Upload", key, fallback, value, 4096, Path.Combine(root, "FDSReplay.ini")); if (n >= 4095) throw new Exception("Setting too long"); return value.ToString(); }
 /// <summary>
 /// Bad or out-of-range values throw rather than fall back; for example Port = 70000 fails the
 /// 1..65535 check.
 /// </summary>
 static int Number(string key, int fallback, int min, int max) { int v; if (!int.TryParse(Read(key, fallback.ToString()), out v) || v < min || v > max) throw new Exception("Invalid " + key); return v; }
 /// <summary>
 /// Checks the path and every existing ancestor up to the root, rejecting any reparse point such as
 /// a symlink or junction.
 /// </summary>
 public static void Plain(string path) { string full = Path.GetFullPath(path); for (string l = full; l != null; l = Path.GetDirectoryName(l)) if ((File.Exists(l) || Directory.Exists(l)) && (File.GetAttributes(l) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse path rejected"); }
 /// <summary>
 /// An empty setting yields no secret; otherwise the file, resolved against root, is capped at 8192
 /// bytes and loses trailing CR/LF.
 /// </summary>
 static string Secret(string key) { string p = Read(key, ""); if (p == "") return ""; p = Path.GetFullPath(Path.Combine(root, p)); Plain(p); if (new FileInfo(p).Length > 8192) throw new IOException("Secret too long"); return File.ReadAllText(p).TrimEnd('\r', '\n'); }
 /// <summary>
 /// Logging failures are swallowed so they never stop the worker.
 /// </summary>
 static void Log(string text) { try { File.AppendAllText(Path.Combine(root, "fds-upload.log"), DateTime.UtcNow.ToString("O") + " " + text + "\r\n"); } catch { } }
 /// <summary>
 /// State must be two fields, a tick and a count; with now = 103000, "100000 0" passes, "100000 1"
 /// fails, and now = 106000 fails since 6000 is not under 5000.
 /// </summary>
 public static bool Allowed(string state, bool onlyEmpty, ulong now) { if (!onlyEmpty) return true; string[] p = state.Split(' '); ulong t; int n; return p.Length == 2 && ulong.TryParse(p[0], out t) && int.TryParse(p[1], out n) && now >= t && now - t < 5000 && n == 0; }
 /// <summary>
 /// Setting errors throw to the caller, while an unreadable state file only returns false. The tick
 /// is compared with GetTickCount64, so the writer must use that clock.
 /// </summary>
 static bool CanStart(string queue) { if (Number("Enabled", 0, 0, 1) == 0) return false; bool onlyEmpty = Number("OnlyWhenEmpty", 1, 0, 1) == 1; if (!onlyEmpty) return true; if (File.Exists(Path.Combine(queue, "upload-busy"))) return false; try { using (FileStream fs = new FileStream(Path.Combine(queue, "upload-state.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (StreamReader r = new StreamReader(fs)) return Allowed(r.ReadToEnd(), true, GetTickCount64()); } catch { return false; } }
 /// <summary>
 /// Size is compared first so a mismatch skips downloading the file to hash it.
 /// </summary>
 static bool Verified(Remote remote, string path, long size, string hash) { if (remote.Size(path) != size) return false; using (Stream s = remote.Get(path)) return Hash(s) == hash; }
 /// <summary>
 /// A matching final file counts as already published, so a rerun after a crash succeeds. Final is
 /// checked again before the rename in case it appeared meanwhile, and verified after.
 /// </summary>
 public static void Publish(Remote remote, Stream source, string final, long size, string hash) { if (remote.Exists(final)) { if (!Verified(remote, final, size, hash)) throw new IOException("Remote name collision"); return; } string tmp = final + "." + hash + ".uploading"; source.Position = 0; remote.Put(source, tmp); if (!Verified(remote, tmp, size, hash)) throw new IOException("Remote verification failed"); if (remote.Exists(final)) { if (!Verified(remote, final, size, hash)) throw new IOException("Remote name collision"); return; } remote.Rename(tmp, final); if (!Verified(remote, final, size, hash)) throw new IOException("Published file verification failed"); }
 /// <summary>
 /// 20 bytes is the 8-byte header plus the 12-byte trailer, so they cannot overlap; the trailer's
 /// middle four bytes are ignored.
 /// </summary>
 public static bool Completed(Stream file) { if (file.Length < 20 || file.Length > 268435456L) return false; byte[] b = new byte[12]; file.Position = 0; if (file.Read(b, 0, 8) != 8) return false; if (Encoding.ASCII.GetString(b, 0, 6) != "FDSRPL" || b[6] < 1 || b[6] > 6 || b[7] != 0) return false; file.Position = file.Length - 12; if (file.Read(b, 0, 12) != 12) return false; return BitConverter.ToUInt32(b, 0) == 7 && BitConverter.ToUInt32(b, 8) == 0; }
 class Transfer : Remote {
  readonly Session session = new Session();
  readonly TransferOptions options = new TransferOptions { TransferMode = TransferMode.Binary, PreserveTimestamp = false };
  public Transfer() {
   string protocol = Read("Protocol", "sftp").ToLowerInvariant();
   if (protocol != "sftp" && protocol != "ftp" && protocol != "ftps") throw new Exception("Invalid protocol");
   // ftps uses the FTP protocol with explicit TLS set below; the default port is 22 for sftp,
   // otherwise 21.
   SessionOptions o = new SessionOptions { Protocol = protocol == "sftp" ? Protocol.Sftp : Protocol.Ftp, HostName = Read("Host", ""), UserName = Read("Username", ""), Password = Secret("PasswordFile"), PortNumber = Number("Port", protocol == "sftp" ? 22 : 21, 1, 65535), Timeout = TimeSpan.FromSeconds(30) };
   if (string.IsNullOrWhiteSpace(o.HostName) || string.IsNullOrWhiteSpace(o.UserName)) throw new Exception("Host/username required");
   // An exact host key fingerprint is required; one containing * is rejected.
   if (protocol == "sftp") { string fp = Read("HostKeyFingerprint", ""); if (fp == "" || fp.Contains("*")) throw new Exception("Explicit SFTP host key required"); o.SshHostKeyFingerprint = fp; string key = Read("PrivateKeyFile", ""); if (key != "") { o.SshPrivateKeyPath = Path.GetFullPath(Path.Combine(root, key)); Plain(o.SshPrivateKeyPath); o.PrivateKeyPassphrase = Secret("PrivateKeyPassphraseFile"); } }
   else if (protocol == "ftps") o.FtpSecure = FtpSecure.Explicit;
   session.ExecutablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WinSCP.exe");
   // Fixed once, this deadline bounds all transfers in the session together, not each file.
   DateTime deadline = DateTime.UtcNow.AddSeconds(Number("TransferTimeoutSeconds", 900, 30, 86400));
   session.FileTransferProgress += delegate(object s, FileTransferProgressEventArgs e) { if (DateTime.UtcNow > deadline) e.Cancel = true; };
   // A throwing constructor never reaches the caller's using, so the session is disposed here.
   try { session.Open(o); } catch { session.Dispose(); throw; }
  }
  public bool Exists(string n) { return session.FileExists(n); } public long Size(string n) { return session.GetFileInfo(n).Length; } public void Put(Stream s, string n) { session.PutFile(s, n, options); } public Stream Get(string n) { return session.GetFile(n, options); } public void Rename(string a, string b) { session.MoveFile(a, b); } public void Dispose() { session.Dispose(); }
 }
 /// <summary>
 /// Returns false with nothing changed when the ready marker is missing or a .keep file exists,
 /// true after verified upload and deletion, and throws otherwise.
 /// </summary>
 public static bool ProcessFile(string file, string destination, Func<Remote> connect) {
  Plain(file); Plain(file + ".upload.ready"); if (!File.Exists(file + ".upload.ready") || File.Exists(file + ".keep")) return false;
  // Opens the file itself, not a reparse target, with read and delete access and read-only
  // sharing, so no one else can write or delete it meanwhile.
  using (SafeFileHandle handle = CreateFile(file, 0x80010000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) {
   if (handle.IsInvalid) throw new IOException("Recording busy or inaccessible");
   using (FileStream f = new FileStream(handle, FileAccess.Read)) {
    if (!Completed(f)) throw new IOException("Recording has no complete end marker");
    f.Position = 0; string hash = Hash(f); long size = f.Length;
    using (Remote remote = connect()) Publish(remote, f, destination, size, hash);
    // A .keep that appeared during the upload still keeps the local file, though the remote copy
    // stays.
    if (File.Exists(file + ".keep")) return false; Plain(file + ".upload.receipt"); File.WriteAllText(file + ".upload.receipt", hash + " " + size + "\r\n" + destination + "\r\n");
    // Kind 4 marks the file for deletion when this handle closes at the end of the using blocks.
    byte delete = 1; if (!SetFileInformationByHandle(handle, 4, ref delete, 1)) throw new IOException("Verified upload; local deletion deferred");
   }
  }
  // The marker goes only after the recording is gone.
  File.Delete(file + ".upload.ready"); return true;
 }
 static int Main(string[] args) {
  root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory); try {
   // Wrong arguments exit with 2; a bad id or missing process throws and ends with 1.
   if (args.Length != 2 || args[0] != "--parent") return 2;
   using (Process parent = Process.GetProcessById(int.Parse(args[1]))) {
    if (Number("Enabled", 0, 0, 1) == 0) return 0; string queue = Path.Combine(root, "ServerReplays"); Plain(queue); Directory.CreateDirectory(queue); string remoteDir = Read("RemoteDirectory", "/replays");
    if (!remoteDir.StartsWith("/") || remoteDir.Contains("..") || remoteDir.IndexOfAny(new char[] { '\r', '\n', '\\', '*', '?' }) >= 0) throw new Exception("Invalid remote directory");
    // Held unshared for the whole loop, the lock makes a second worker fail and exit with 1.
    Plain(Path.Combine(queue, "upload.lock")); using (FileStream singleton = new FileStream(Path.Combine(queue, "upload.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
    while (!parent.HasExited) {
     // A refusal ends this pass; the 13 characters cut off are .upload.ready.
     foreach (string readyPath in Directory.GetFiles(queue, "*.fdsr.upload.ready")) { if (parent.HasExited || !CanStart(queue)) break; string file = readyPath.Substring(0, readyPath.Length - 13); string name = Path.GetFileName(file);
      // Failures are logged by exception type and the file stays queued for the next pass.
      if (Regex.IsMatch(name, "^[A-Za-z0-9_&.\\-]+\\.fdsr$") && !name.Contains("..")) { try { string remotePath = remoteDir.TrimEnd('/') + "/" + name; if (ProcessFile(file, remotePath, () => new Transfer())) Log("Uploaded, verified and removed local recording: " + name); } catch (Exception e) { Log("Upload deferred; local retained: " + name + " (" + e.GetType().Name + ")"); } }
     }
     // One-second sleeps notice the parent exiting within about a second.
     if (Number("Enabled", 0, 0, 1) == 0) break; int seconds = Number("RetrySeconds", 60, 10, 3600); for (int i = 0; i < seconds && !parent.HasExited; i++) Thread.Sleep(1000);
    }
   }
   return 0;
  } catch (Exception e) { Log("Worker stopped; queued files retained (" + e.GetType().Name + ")"); return 1; }
 }
}
