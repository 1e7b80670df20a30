/*
 * Holds the user's persisted settings as JSON in a per-user application-data folder, and keeps the
 * session token separately in a DPAPI-encrypted file. Load reads the JSON, fills in defaults and
 * then decrypts the token. Save writes the JSON through a temporary file and then stores or
 * deletes the token file. SignOut clears the account fields and the token, deletes the token file
 * and saves, so the next Load comes back logged out while device id, volume and startup options
 * stay as they were.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Ralverio.Core {
  /// Persisted per-user. The session token is protected with DPAPI so it never sits in plain text.
  public class Settings {
    public string RealtimeUrl { get; set; }
    public string ClientToken { get; set; }
    public string CompanyId { get; set; }
    public string CompanyName { get; set; }
    public string CompanyCategory { get; set; }
    public string UserName { get; set; }
    /// Stable per-install id ("win-<machine>-<random>"), generated once and never changed.
    public string DeviceId { get; set; }
    /// The last event seq we surfaced — kept across restarts.
    public long LastSeq { get; set; }
    public bool StartWithWindows { get; set; }
    public bool Muted { get; set; }
    /// 0–100, persisted across restarts.
    public int Volume { get; set; }

    /// <summary>
    /// Excluded from the JSON; it only reaches disk through SaveToken, encrypted in session.bin.
    /// </summary>
    [ScriptIgnore] public string Token { get; set; }
    /// <summary>
    /// Needs both a token and a company id, so a decrypted token with no company id still counts as
    /// signed out.
    /// </summary>
    [ScriptIgnore] public bool IsLoggedIn { get { return !string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(CompanyId); } }

    public static string Dir {
      get {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ralverio");
      }
    }

    static string SettingsPath { get { return Path.Combine(Dir, "settings.json"); } }
    static string SessionPath { get { return Path.Combine(Dir, "session.bin"); } }

    public static Settings Load() {
      Settings s = null;
      // Checked before reading, so only a missing file turns on start-with-Windows; an unreadable
      // file does not.
      bool firstRun = !File.Exists(SettingsPath);
      try {
        if (!firstRun) {
          var text = File.ReadAllText(SettingsPath, Encoding.UTF8);
          s = new JavaScriptSerializer().Deserialize<Settings>(text);
        }
      } catch { /* corrupt settings -> defaults */ }

      if (s == null) s = new Settings();
      if (firstRun) s.StartWithWindows = true;
      // A stored volume of 0 or less is read back as 100, so a zero volume does not survive a
      // restart.
      if (s.Volume <= 0) s.Volume = 100;
      // The new id exists only in memory until Save is called.
      if (string.IsNullOrEmpty(s.DeviceId)) s.DeviceId = NewDeviceId();

      s.Token = LoadToken();
      return s;
    }

    public void Save() {
      try {
        Directory.CreateDirectory(Dir);
        var json = new JavaScriptSerializer().Serialize(this);
        // atomic-ish: write then swap, so a crash mid-write never corrupts settings
        var tmp = SettingsPath + ".tmp";
        File.WriteAllText(tmp, json, Encoding.UTF8);
        if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
        File.Move(tmp, SettingsPath);
        SaveToken(Token);
      } catch (Exception ex) {
        Log.Warn("Could not save settings: " + ex.Message);
      }
    }

    public void SignOut() {
      Token = null;
      ClientToken = null;
      CompanyId = null; CompanyName = null; UserName = null;
      // Resetting to 0 means the next account starts counting surfaced events from zero again.
      LastSeq = 0;
      try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
      Save();
    }

    // ── token protection (DPAPI, current-user scope) ─────────────────────
    static void SaveToken(string token) {
      try {
        // An empty token means signed out, so any stored token file is removed instead of written.
        if (string.IsNullOrEmpty(token)) {
          if (File.Exists(SessionPath)) File.Delete(SessionPath);
          return;
        }
        var raw = Encoding.UTF8.GetBytes(token);
        var enc = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(SessionPath, enc);
      } catch (Exception ex) {
        Log.Warn("Could not store the session token: " + ex.Message);
      }
    }

    static string LoadToken() {
      try {
        if (!File.Exists(SessionPath)) return null;
        var enc = File.ReadAllBytes(SessionPath);
        var raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(raw);
      } catch {
        // wrong user / corrupted blob -> treat as signed out rather than crash
        return null;
      }
    }

    // ── device id ─────────────────────────────────────────────────────
    static string NewDeviceId() {
      string machine = "pc";
      try { machine = Environment.MachineName.ToLowerInvariant(); } catch { }
      string rand = Guid.NewGuid().ToString("N").Substring(0, 8);
      string safe = "";
      foreach (char ch in machine) {
        if (char.IsLetterOrDigit(ch)) safe += ch;
      }
      // For example, machine name "Desk-01_A" is lowered to "desk-01_a" and filtered to "desk01a".
      // The result is "win-desk01a-" followed by the first 8 hex digits of a new GUID.
      if (safe.Length > 16) safe = safe.Substring(0, 16);
      if (safe.Length == 0) safe = "pc";
      return "win-" + safe + "-" + rand;
    }
  }
}
