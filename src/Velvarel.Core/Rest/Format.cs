namespace Velvarel.Core.Rest
{
  /// <summary>Representation of a request or response body; sent as content type "application/{name}".</summary>
  public enum Format
  {
    /// <summary>
    /// Names are lowercased into the content type, so renaming one changes the wire format.
    /// </summary>
    Binary,
    Json
  }
}
