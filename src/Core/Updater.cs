/*
 * Checks a download manifest for a newer release and, on request, downloads, verifies and launches
 * the installer. Start sets a timer that calls CheckNow 45 seconds after launch and every 6 hours
 * after that. CheckNow fetches the manifest with FetchManifest, compares its version with the
 * running assembly's, and raises UpdateAvailable only when the remote one is higher. The caller
 * then passes that UpdateInfo to DownloadAndApply, which streams the file to the temp folder,
 * compares its SHA-256 with the manifest's value and starts it with silent-install arguments.
 * CheckNow logs and swallows its failures, while DownloadAndApply logs them and returns a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ralverio.Core {
  public class UpdateInfo {
    public string Version { get; set; }
    public string Url { get; set; }
    public string Sha256 { get; set; }
    public string Notes { get; set; }
    public bool Mandatory { get; set; }
  }

  /// Polls the download site for a new release, verifies it and launches the installer.
  public class Updater {
    const string ManifestPath = "/downloads/latest.json";
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Fires on a thread-pool thread, so CheckNow and any UpdateAvailable handlers run off the UI
    /// thread.
    /// </summary>
    Timer _timer;
    /// <summary>
    /// Guarded by _gate so that only one DownloadAndApply call runs its download at a time.
    /// </summary>
    bool _downloading;
    readonly object _gate = new object();

    /// Raised on a worker thread when a newer version is available.
    public event Action<UpdateInfo> UpdateAvailable;

    public static Version CurrentVersion {
      get {
        try { return Assembly.GetExecutingAssembly().GetName().Version; }
        catch { return new Version(1, 0, 0, 0); }
      }
    }

    /// Display form — Major.Minor.Build.
    public static string CurrentVersionText {
      get { var v = CurrentVersion; return v.Major + "." + v.Minor + "." + v.Build; }
    }

    public void Start() {
      // Calling Start again while running keeps the existing timer instead of adding a second one.
      if (_timer != null) return;
      // first check a little after launch, then every interval
      _timer = new Timer(delegate { CheckNow(); },
                         null,
                         (int)TimeSpan.FromSeconds(45).TotalMilliseconds,
                         (int)CheckInterval.TotalMilliseconds);
    }

    public void Stop() {
      if (_timer == null) return;
      _timer.Dispose();
      _timer = null;
    }

    public void CheckNow() {
      try {
        var info = FetchManifest();
        if (info == null) return;

        Version remote;
        if (!TryParseVersion(info.Version, out remote)) {
          Log.Warn("Update manifest has an unreadable version: " + info.Version);
          return;
        }
        // System.Version compares component by component, so a manifest "2.4.0" beats a running
        // 2.3.9, and an equal version is treated as up to date.
        if (remote <= CurrentVersion) {
          Log.Info("Up to date (" + CurrentVersionText + ")");
          return;
        }

        Log.Info("Update available: " + info.Version + " (running " + CurrentVersionText + ")");
        // Copied to a local so that a handler removed on another thread between the null check and
        // the call cannot cause a null invocation.
        var cb = UpdateAvailable;
        if (cb != null) cb(info);
      } catch (Exception ex) {
        Log.Warn("Update check failed: " + ex.Message);
      }
    }

    UpdateInfo FetchManifest() {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

      var req = (HttpWebRequest)WebRequest.Create("https://notifier.example" + ManifestPath);
      req.Method = "GET";
      req.Timeout = 15000;
      req.UserAgent = "RalverioDesktop/" + CurrentVersionText;
      req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

      using (var resp = (HttpWebResponse)req.GetResponse())
      using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
        var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        if (json == null) return null;
        return new UpdateInfo {
          Version = Str(json, "version"),
          Url = Str(json, "url"),
          Sha256 = (Str(json, "sha256") ?? "").Trim().ToLowerInvariant(),
          Notes = Str(json, "notes"),
          Mandatory = Str(json, "mandatory") == "True"
        };
      }
    }

    /// Downloads the installer, verifies its SHA-256 and launches it silently.
    /// Returns null on success or an error message; progress is reported 0–100.
    public string DownloadAndApply(UpdateInfo info, Action<int> onProgress) {
      lock (_gate) {
        // A second caller during an active download returns null at once, without downloading or
        // launching anything.
        if (_downloading) return null;
        _downloading = true;
      }
      string path = null;
      try {
        if (string.IsNullOrEmpty(info.Url)) return "رابط التحديث غير صالح";
        if (string.IsNullOrEmpty(info.Sha256)) return "بيان التحديث بدون بصمة تحقق";

        Uri uri;
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out uri)) return "رابط التحديث غير صالح";
        // sha256 covers integrity but not authenticity, so never offer an insecure transport.
        if (uri.Scheme != Uri.UriSchemeHttps) return "رابط التحديث يجب أن يكون HTTPS";

        // The version string goes into the file name, so downloading the same version again
        // overwrites the earlier file.
        path = Path.Combine(Path.GetTempPath(), "ralverio-setup-" + info.Version + ".exe");
        Log.Info("Downloading update from " + info.Url);
        Download(uri, path, onProgress);

        string actual = Sha256Of(path);
        // Both sides are lowercase hex, so plain string equality is enough; on a mismatch the file
        // is deleted before anything runs it.
        if (actual != info.Sha256) {
          Log.Error("Update hash mismatch. expected=" + info.Sha256 + " actual=" + actual);
          TryDelete(path);
          return "فشل التحقق من سلامة ملف التحديث";
        }

        Log.Info("Update verified; launching the installer");
        Process.Start(new ProcessStartInfo {
          FileName = path,
          Arguments = "/VERYSILENT /NORESTART /autorun=1",
          UseShellExecute = true
        });
        return null;
      } catch (Exception ex) {
        Log.Error("Update failed", ex);
        if (path != null) TryDelete(path);
        return "تعذّر تنزيل التحديث — تحقق من الإنترنت";
      } finally {
        // Cleared in finally so that every return path, including the early validation returns,
        // allows a later attempt.
        lock (_gate) _downloading = false;
      }
    }

    static void Download(Uri uri, string target, Action<int> onProgress) {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

      var req = (HttpWebRequest)WebRequest.Create(uri);
      req.Timeout = 30000;
      req.ReadWriteTimeout = 120000;
      req.UserAgent = "RalverioDesktop/" + CurrentVersionText;

      using (var resp = (HttpWebResponse)req.GetResponse())
      using (var src = resp.GetResponseStream())
      using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write)) {
        long total = resp.ContentLength;
        long read = 0;
        int lastPct = -1;
        var buf = new byte[81920];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0) {
          dst.Write(buf, 0, n);
          read += n;
          if (onProgress != null && total > 0) {
            // For example, 40,960 of 81,920 bytes gives 50. The callback fires only when the
            // integer percent changes, and never when the server sends no length (ContentLength is
            // -1).
            int pct = (int)(read * 100 / total);
            if (pct != lastPct) { lastPct = pct; onProgress(pct); }
          }
        }
      }
    }

    static string Sha256Of(string path) {
      using (var sha = SHA256.Create())
      using (var fs = File.OpenRead(path)) {
        var hash = sha.ComputeHash(fs);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
      }
    }

    static bool TryParseVersion(string text, out Version version) {
      version = null;
      if (string.IsNullOrEmpty(text)) return false;
      try {
        // System.Version requires two to four numeric components, so text like "2" or "v2" throws
        // and is reported as unreadable.
        version = new Version(text.Trim());
        return true;
      } catch { return false; }
    }

    static void TryDelete(string path) {
      try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static string Str(Dictionary<string, object> d, string key) {
      object v;
      // Returns null for a missing key or a JSON null; other values are converted to their default
      // string form.
      return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
    }
  }
}
