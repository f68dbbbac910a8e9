/*
 * End-to-end tests that run the built upload worker as its own dotnet process against a real
 * OpenSSH server. SshServer is shared by the class: it makes ed25519 host and client keys, takes a
 * free loopback port, writes an sshd config and waits until the port accepts connections. Each
 * JobTests instance gets a fresh folder holding a copy of the test build, a ServerReplays queue
 * and a remote folder, which is local but reached by the worker through SFTP. Start writes
 * FDSReplay.ini and launches the worker with a sleep process as its parent. Tests then poll
 * fds-upload.log and the files, and Stop kills the parent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Run = (System.Diagnostics.Process parent, System.Diagnostics.Process worker);
// Debian's OpenSSH server on 127.0.0.1 at a free port, with keys made for the run.
public sealed class SshServer : IDisposable {
 public readonly string Dir = Directory.CreateTempSubdirectory().FullName, Fingerprint; public readonly int Port; readonly Process sshd;
 /// <summary>
 /// Standard output is read to the end before WaitForExit, so a full pipe cannot stall ssh-keygen.
 /// </summary>
 static string Keygen(string args) { Process p = Process.Start(new ProcessStartInfo("ssh-keygen", args) { RedirectStandardOutput = true }); string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
 public SshServer() {
  // ssh-keygen -l prints "255 SHA256:<base64> comment (ED25519)", so token 1 minus its 7-character
  // "SHA256:" prefix is the base64 hash that the stub compares as the last token.
  Keygen("-q -t ed25519 -N \"\" -f " + Dir + "/host"); Keygen("-q -t ed25519 -N \"\" -f " + Dir + "/client"); Fingerprint = "ssh-ed25519 255 " + Keygen("-lf " + Dir + "/host.pub").Split(' ')[1].Substring(7);
  // A listener on port 0 gets a free port from the OS and is then stopped so sshd can bind it;
  // Debian's sshd refuses to start without the /run/sshd directory.
  TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); Port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop(); Directory.CreateDirectory("/run/sshd");
  // client.pub is the only authorized key, StrictModes no lets sshd accept key files in a temp
  // folder, and internal-sftp serves SFTP without a separate binary.
  File.WriteAllText(Dir + "/config", "ListenAddress 127.0.0.1\nPort " + Port + "\nHostKey " + Dir + "/host\nAuthorizedKeysFile " + Dir + "/client.pub\nSubsystem sftp internal-sftp\nPidFile none\nStrictModes no\n");
  // -D keeps sshd in the foreground, so this Process is the server itself and Dispose can kill it.
  sshd = Process.Start("/usr/sbin/sshd", "-D -f " + Dir + "/config"); JobTests.Until(() => { try { new TcpClient("127.0.0.1", Port).Dispose(); return true; } catch (SocketException) { return false; } });
 }
 public void Dispose() { sshd.Kill(); sshd.WaitForExit(); Directory.Delete(Dir, true); }
}
// Each test runs the built worker from a folder of its own, as the server starts it.
public class JobTests : IClassFixture<SshServer>, IDisposable {
 readonly SshServer server; readonly string dir = Directory.CreateTempSubdirectory().FullName, queue, remote;
 public JobTests(SshServer server) {
  this.server = server; queue = Path.Combine(dir, "ServerReplays"); remote = Path.Combine(dir, "remote"); Directory.CreateDirectory(queue); Directory.CreateDirectory(remote);
  // Copying the whole build output brings UploadWorker.dll into dir, and the client key becomes
  // "key", the relative PrivateKeyFile written by Start.
  foreach (string f in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f))); File.Copy(server.Dir + "/client", dir + "/key");
 }
 public void Dispose() { Directory.Delete(dir, true); }
 /// <summary>
 /// Polls every 100 ms for up to 30 s; done is called once more inside the assert, so a timeout
 /// fails the test.
 /// </summary>
 public static void Until(Func<bool> done) { Stopwatch w = Stopwatch.StartNew(); while (!done() && w.ElapsedMilliseconds < 30000) Thread.Sleep(100); Assert.True(done()); }
 string Log { get { return File.Exists(dir + "/fds-upload.log") ? File.ReadAllText(dir + "/fds-upload.log") : ""; } }
 /// <summary>
 /// An empty .upload.ready marker beside the recording queues it, and the bytes are returned for
 /// comparison with the remote copy.
 /// </summary>
 byte[] Queue(string name, byte body) { byte[] b = RuleTests.Recording(1, body); File.WriteAllBytes(Path.Combine(queue, name), b); File.WriteAllText(Path.Combine(queue, name + ".upload.ready"), ""); return b; }
 // Starts the worker under a stand-in parent; the first of a key's settings wins, so the test's own come first.
 Run Start(string settings, string args = null) {
  File.WriteAllText(dir + "/FDSReplay.ini", "[Upload]\n" + settings + "\nEnabled=1\nHost=127.0.0.1\nPort=" + server.Port + "\nUsername=" + Environment.UserName + "\nPrivateKeyFile=key\nHostKeyFingerprint=" + server.Fingerprint + "\nRemoteDirectory=" + remote + "\n");
  // The parent is a 60-second sleep whose pid is passed with --parent unless args replaces the
  // whole argument list.
  Process parent = Process.Start("sleep", "60"); return (parent, Process.Start(new ProcessStartInfo("dotnet", "UploadWorker.dll " + (args ?? "--parent " + parent.Id)) { WorkingDirectory = dir }));
 }
 static void Stop(Run run) { run.parent.Kill(); Assert.True(run.worker.WaitForExit(5000)); Assert.Equal(0, run.worker.ExitCode); }
 [Fact] public void UploadsVerifiesAndRemoves() {
  // OnlyWhenEmpty=0 lets uploads start without any player-count state.
  byte[] a = Queue("a.fdsr", 1), b = Queue("b.fdsr", 2); Run run = Start("OnlyWhenEmpty=0");
  Until(() => Log.Contains("removed local recording: a.fdsr") && Log.Contains("removed local recording: b.fdsr")); Stop(run);
  Assert.Equal(a, File.ReadAllBytes(remote + "/a.fdsr")); Assert.Equal(b, File.ReadAllBytes(remote + "/b.fdsr")); Assert.Equal(2, Directory.GetFiles(remote).Length);
  // After success only the receipts and the lock stay in the queue; recordings and ready markers
  // are gone.
  Assert.Equivalent(new[] { "a.fdsr.upload.receipt", "b.fdsr.upload.receipt", "upload.lock" }, Array.ConvertAll(Directory.GetFiles(queue), Path.GetFileName));
 }
 [Fact] public void WaitsForAnEmptyServer() {
  // With upload-busy present and no OnlyWhenEmpty override, 3 s pass without an upload, so the
  // ready marker stays.
  Queue("a.fdsr", 1); File.WriteAllText(queue + "/upload-busy", ""); Run run = Start(""); Thread.Sleep(3000); Stop(run); Assert.True(File.Exists(queue + "/a.fdsr.upload.ready"));
  // The state line is "<current tick count> 0", a fresh state with no players, so the second run
  // uploads.
  File.Delete(queue + "/upload-busy"); File.WriteAllText(queue + "/upload-state.txt", UploadWorker.GetTickCount64() + " 0"); run = Start(""); Until(() => File.Exists(remote + "/a.fdsr")); Stop(run);
 }
 [Fact] public void RetainsWhenTheHostKeyDiffers() {
  // This fingerprint comes before the fixture's in the ini, so it wins and the server's real key
  // does not match.
  Queue("a.fdsr", 1); Run run = Start("OnlyWhenEmpty=0\nHostKeyFingerprint=ssh-ed25519 255 AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"); Until(() => Log.Contains("Upload deferred; local retained: a.fdsr (")); Stop(run);
  Assert.True(File.Exists(queue + "/a.fdsr")); Assert.True(File.Exists(queue + "/a.fdsr.upload.ready"));
 }
 [Fact] public void RunsOnceBesideTheServer() {
  // --parent without a pid must end the worker with exit code 2.
  Run bad = Start("", "--parent"); Assert.True(bad.worker.WaitForExit(10000)); Assert.Equal(2, bad.worker.ExitCode); bad.parent.Kill();
  // Once the first worker holds upload.lock, a second one exits with code 1.
  Run run = Start(""); Until(() => File.Exists(queue + "/upload.lock")); Run second = Start(""); Assert.True(second.worker.WaitForExit(10000)); Assert.Equal(1, second.worker.ExitCode);
  Assert.Contains("Worker stopped; queued files retained (IOException)", Log); second.parent.Kill(); Stop(run);
 }
}
