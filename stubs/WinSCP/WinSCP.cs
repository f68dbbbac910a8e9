// A stand-in for the WinSCP .NET library, backed by SSH.NET (SFTP) and FluentFTP (FTP, explicit FTPS).
using System;
using System.Collections.Generic;
using System.IO;
using FluentFTP;
using Renci.SshNet;
namespace WinSCP {
 /// <summary>
 /// Unlike the WinSCP library, which runs winscp.exe found through ExecutablePath, this stub never
 /// reads that property and connects directly.
 /// </summary>
 public enum Protocol { Sftp, Ftp }
 public enum FtpSecure { None, Explicit }
 public enum TransferMode { Binary }
 public class TransferOptions { public TransferMode TransferMode { get; set; } public bool PreserveTimestamp { get; set; } }
 public class FileTransferProgressEventArgs : EventArgs { public bool Cancel { get; set; } }
 public class RemoteFileInfo { public long Length { get; set; } }
 public class SessionOptions { public Protocol Protocol { get; set; } public string HostName { get; set; } public string UserName { get; set; } public string Password { get; set; } public int PortNumber { get; set; } public TimeSpan Timeout { get; set; } public string SshHostKeyFingerprint { get; set; } public string SshPrivateKeyPath { get; set; } public string PrivateKeyPassphrase { get; set; } public FtpSecure FtpSecure { get; set; } }
 public sealed class Session : IDisposable {
  SftpClient sftp; FtpClient ftp;
  public string ExecutablePath { get; set; }
  public event EventHandler<FileTransferProgressEventArgs> FileTransferProgress;
  public void Open(SessionOptions o) {
   if (o.Protocol == Protocol.Ftp) { ftp = new FtpClient(o.HostName, o.UserName, o.Password, o.PortNumber); ftp.Config.ConnectTimeout = (int)o.Timeout.TotalMilliseconds; if (o.FtpSecure == FtpSecure.Explicit) ftp.Config.EncryptionMode = FtpEncryptionMode.Explicit; ftp.Connect(); return; }
   List<AuthenticationMethod> auth = new List<AuthenticationMethod>(); if (!string.IsNullOrEmpty(o.Password)) auth.Add(new PasswordAuthenticationMethod(o.UserName, o.Password));
   if (!string.IsNullOrEmpty(o.SshPrivateKeyPath)) auth.Add(new PrivateKeyAuthenticationMethod(o.UserName, new PrivateKeyFile(o.SshPrivateKeyPath, string.IsNullOrEmpty(o.PrivateKeyPassphrase) ? null : o.PrivateKeyPassphrase)));
   // Only the host key whose SHA-256 is the last token of the fingerprint is trusted.
   string expected = o.SshHostKeyFingerprint.Substring(o.SshHostKeyFingerprint.LastIndexOf(' ') + 1).TrimEnd('=');
   // WinSCP accepts a semicolon-separated list of fingerprints and MD5 ones too; this stub matches
   // a single SHA-256 value from the string.
   sftp = new SftpClient(new ConnectionInfo(o.HostName, o.PortNumber, o.UserName, auth.ToArray()) { Timeout = o.Timeout }); sftp.HostKeyReceived += delegate(object s, Renci.SshNet.Common.HostKeyEventArgs e) { e.CanTrust = e.FingerPrintSHA256.TrimEnd('=') == expected; }; sftp.Connect();
  }
  public bool FileExists(string path) { return sftp != null ? sftp.Exists(path) : ftp.FileExists(path); }
  public RemoteFileInfo GetFileInfo(string path) { return new RemoteFileInfo { Length = sftp != null ? sftp.GetAttributes(path).Size : ftp.GetFileSize(path) }; }
  /// <summary>
  /// This stub ignores TransferOptions in both PutFile and GetFile, whereas WinSCP applies its
  /// transfer mode and PreserveTimestamp.
  /// </summary>
  public void PutFile(Stream data, string path, TransferOptions options) { Counted c = new Counted(data, this); if (sftp != null) sftp.UploadFile(c, path, true); else if (ftp.UploadStream(c, path, FtpRemoteExists.Overwrite) != FtpStatus.Success) throw new IOException("Upload failed: " + path); }
  public Stream GetFile(string path, TransferOptions options) { MemoryStream m = new MemoryStream(); Counted c = new Counted(m, this); if (sftp != null) sftp.DownloadFile(path, c); else if (!ftp.DownloadStream(c, path)) throw new IOException("Download failed: " + path); m.Position = 0; return m; }
  public void MoveFile(string from, string to) { if (sftp != null) sftp.RenameFile(from, to); else ftp.Rename(from, to); }
  public void Dispose() { if (sftp != null) sftp.Dispose(); if (ftp != null) ftp.Dispose(); }
  // Raises FileTransferProgress as bytes pass, on the transferring thread, and stops the transfer when a handler cancels.
  sealed class Counted : Stream {
   readonly Stream inner; readonly Session session;
   public Counted(Stream inner, Session session) { this.inner = inner; this.session = session; }
   /// <summary>
   /// These args carry only Cancel and are raised after each read or write; WinSCP's args also
   /// report the file name and progress.
   /// </summary>
   void Moved() { FileTransferProgressEventArgs e = new FileTransferProgressEventArgs(); if (session.FileTransferProgress != null) session.FileTransferProgress(session, e); if (e.Cancel) throw new OperationCanceledException("Transfer cancelled"); }
   public override int Read(byte[] buffer, int offset, int count) { int n = inner.Read(buffer, offset, count); Moved(); return n; }
   public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); Moved(); }
   public override bool CanRead { get { return inner.CanRead; } } public override bool CanSeek { get { return inner.CanSeek; } } public override bool CanWrite { get { return inner.CanWrite; } }
   public override long Length { get { return inner.Length; } } public override long Position { get { return inner.Position; } set { inner.Position = value; } }
   public override long Seek(long offset, SeekOrigin origin) { return inner.Seek(offset, origin); } public override void SetLength(long value) { inner.SetLength(value); } public override void Flush() { inner.Flush(); }
  }
 }
}
