/*
 * Holds one set of AWS credentials (access key, secret key, session token and expiry) as plain
 * settable properties, with no checks on the values.
 */
namespace SOLNOTEC.Support {
  public class SOLNOTECAwsKeys {
    /// <summary>
    /// The string fields start empty rather than null, but the setters store whatever they are
    /// given, null included.
    /// </summary>
    private string accessKey = string.Empty;
    private string secretKey = string.Empty;
    private string sessionToken = string.Empty;
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any current time, so an instance whose
    /// expiry was never set compares as already past.
    /// </summary>
    private System.DateTime expires = System.DateTime.MinValue;

    public string AccessKey
    {
      get { return accessKey; }
      set { accessKey = value; }
    }

    public string SecretKey
    {
      get { return secretKey; }
      set { secretKey = value; }
    }

    public string SessionToken
    {
      get { return sessionToken; }
      set { sessionToken = value; }
    }

    public System.DateTime Expires
    {
      get { return expires; }
      set { expires = value; }
    }

  }
}
