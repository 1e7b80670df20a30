using System;

namespace Ralverio.Core {
  /// Thrown for an API failure: Code is the server's error code.
  public class ApiException : Exception {
    /// <summary>
    /// Set only through the constructor.
    /// </summary>
    public string Code { get; private set; }
    public ApiException(string code, string message) : base(message) { Code = code; }
  }
}
