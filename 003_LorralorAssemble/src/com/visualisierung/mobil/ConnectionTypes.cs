namespace com.visualisierung.mobil
{
	/// <summary>
	/// Values start at 1, so a default of zero matches no mode; the explicit numbers may be stored
	/// or compared elsewhere, so keep them unchanged when adding modes.
	/// </summary>
	public enum ConnectionTypes: int
	{
        /// <summary>
        /// Switch ->Settings ->Entwickleroptionen -> USB-Tethering aktivieren
        /// </summary>
		USBTethering = 1,
        /// <summary>
        /// Ethernet mit der Schaltanlage verbunden
        /// </summary>
        Network = 2,
        /// <summary>
        /// Switch -> Settings -> Drahtlos & Netzwerk -> Mehr -> Mobiler WLAN-Hotspot aktivieren
        /// </summary>
        WlanHotspot = 3,
        /// <summary>
        /// Internetverbindung mit der Schaltanlage die als Web-Server fungiert
        /// </summary>
        Webserver =4,
        /// <summary>
        /// Verbindung Wlan-Hotspot des Switch Gerätes 
        /// </summary>
		NetworkDirect = 5
	}
}
