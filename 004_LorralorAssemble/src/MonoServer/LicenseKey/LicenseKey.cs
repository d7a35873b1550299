using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble
{
  /// <summary>
  /// The runtime licence: the key is stored on the flash volume and checked by the licence web
  /// service at ServiceUrl.
  /// </summary>
  public static class LicenseKey
  {
    /// <summary>
    /// Address of the licence web service.
    /// </summary>
    public static string ServiceUrl = "http://127.0.0.1:8731/License/LicenseService.asmx";

    private const string ValidateMethod = "IsValid";

    private static string KeyFileName => FlashMfc.VolumeName + "/license.key";

    public static void SaveNewKey(byte[] key)
    {
      if (key == null || key.Length == 0)
      {
        throw new ArgumentException("The licence key is empty");
      }
      Directory.CreateDirectory(FlashMfc.VolumeName);
      File.WriteAllBytes(KeyFileName, key);
    }

    /// <summary>
    /// True only when a key is stored and the licence service confirms it.
    /// </summary>
    public static bool IsValid()
    {
      try
      {
        if (!File.Exists(KeyFileName))
        {
          return false;
        }
        global::MonoServer.LicenseKey.WebService service = new global::MonoServer.LicenseKey.WebService(ServiceUrl, ValidateMethod);
        service.AddParameter("key", Convert.ToBase64String(File.ReadAllBytes(KeyFileName)));
        service.Invoke();
        XElement result = XDocument.Parse(service.ResultString).Descendants().FirstOrDefault(e => e.Name.LocalName == ValidateMethod + "Result");
        return result != null && result.Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception ex)
      {
        LogMfc.Debug("LicenseKey.IsValid: " + ex.Message);
        return false;
      }
    }
  }
}
