using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Points
{
  /// <summary>
  /// The device's own points pool on the flash volume.
  /// </summary>
  public class Pool : SdCardPool
  {
    public Pool()
    {
      SetFileName(FlashMfc.VolumeName + "/TPoints.rssp");
    }
  }
}
