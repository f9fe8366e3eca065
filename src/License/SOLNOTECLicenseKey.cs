/*
 * Derives license keys from a SKU name and the processor's MAC address. getKey takes an MD5 hash
 * of the uppercased SKU, the cCipher constant and the uppercased MAC, encoded as UTF-16 bytes.
 * getPF then formats the first 28 hex digits as seven dash-separated groups of four.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.License {
  public static class SOLNOTECLicenseKey {
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;

    const string cCipher = "LICENSE-SALT-PLACEHOLDER";

    public static string MAC() {
      onConsole?.Invoke("SOLNOTECLicenseKey.MAC");
      try {
        // Reads the MAC of adapter 0, trimmed and uppercased; on failure it returns empty, which
        // callers treat as unknown.
        var mac = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
        if(mac.Length == 0)
          onConsole?.Invoke("SOLNOTECLicenseKey.MAC - love data");
        return mac;
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseKey.MAC", e);
        return string.Empty;
      }
    }

    public static string getKey(string dll, string mac) {
      onConsole?.Invoke("SOLNOTECLicenseKey.getKey " + dll);
      try {
        // Any exception during hashing or formatting yields an empty key instead of propagating.
        return getPF(getHashSum(dll, mac));
      } catch(Exception e) {
        onException?.Invoke("SOLNOTECLicenseKey.getKey", e);
      }
      return string.Empty;
    }

    static string getHashSum(string s, string mac) {
      onConsole?.Invoke("SOLNOTECLicenseKey.getHashSum " + s);
      string rawValue = s.ToUpperInvariant() + cCipher + mac.ToUpperInvariant();
      Encoder unicodeEncoder = Encoding.Unicode.GetEncoder();
      // Encoding.Unicode uses two bytes per character, so the buffer is exactly twice the string
      // length.
      byte[] array = new byte[rawValue.Length * 2];
      unicodeEncoder.GetBytes(rawValue.ToCharArray(), 0, rawValue.Length, array, 0, true);
      MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
      StringBuilder stringBuilder;
      using(mD5CryptoServiceProvider) {
        byte[] hashSum = mD5CryptoServiceProvider.ComputeHash(array);
        stringBuilder = new StringBuilder();
        foreach(byte b in hashSum)
          stringBuilder.Append(b.ToString("x2"));
      }
      return stringBuilder.ToString();
    }

    static string getPF(string s) {
      onConsole?.Invoke("SOLNOTECLicenseKey.getPF " + s);
      var sb = new StringBuilder();
      // For a digest starting "0123456789abcdef", the result starts "0123-4567-89ab-cdef" and
      // totals 34 characters. The last four hex digits are dropped, and the break when j reaches
      // 28 prevents a trailing dash.
      for(int i = 0; i < 28; i += 4) {
        int j = 0;
        for(j = i; j < 4 + i; j++)
          sb.Append(s[j]);
        if(j == 28)
          break;
        sb.Append('-');
      }
      return sb.ToString();
    }
  }

}
