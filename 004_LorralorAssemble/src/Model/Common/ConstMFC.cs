using System;

namespace Lorralor.Assemble.Model.Common
{
    /// <summary>
    /// Konstantendefinitionen
    /// </summary>
    public static class ConstMfc
    {
        /// <summary>
        /// max String-Länge nach KNX Spezifikationen
        /// </summary>
        public const int KNX_MAX_STRING_LENGTH = 14;
        /// <summary>
        /// Datenbank Datumsformat
        /// </summary>
        public const string SqlDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Port für das Tcp_Ip
        /// </summary>
        public const int ServerPort = 50000;
        /// <summary>
        /// IP-Adresse für Cloud-Server 
        /// </summary>
        public const string ServerIP = "203.0.113.10";
        /// <summary>
        /// Name of BERT 'Internes Interface'
        /// </summary>
        public const string BertInternInterfaceName = "Bert Intern";
        // Alle weiteren Inhalte pro Version
        /// <summary>
        /// Standard Baudrate Torvonix Bus
        /// </summary>
        public const int TorvonixBaudRate = 9600;
        /// <summary>
        /// Max Länge für Transfer Daten
        /// </summary>
        public const int TransferBlockSize = 512;
        /// <summary>
        /// Max Länge für Torvonix Database
        /// </summary>
        public const int DoubleSchemaBlockSize = 508;
        /// <summary>
        /// Unterschied der Microsekunden
        /// </summary>
        public const long MicroTicksDifference = 504911232000000000;   
        /// <summary>
        /// Intervall Online-Historie
        /// </summary>
        public const int OnlineHistoryInterval = 300;
        /// <summary>
        /// Intervall Online-Meldungen
        /// </summary>
        public const int OnlineMessageInterval = 300;
        /// <summary>
        /// Intervall Online-Netzwerk
        /// </summary>
        public const int OnlineNetworkInterval = 12;
        /// <summary>
        /// Grenzwert für Boolwerte minimal
        /// </summary>
        public const int BooleanMinValue = 0;
        /// <summary>
        /// Grenzwert für Boolwerte maximal
        /// </summary>
        public const int BooleanMaxValue = 100;
        /// <summary>
        /// Grenzwert für Realwert minimal
        /// </summary>
        public const Double DoubleMinValue = -9223372036854775000;
        /// <summary>
        /// Grenzwert für Realwert maximal
        /// </summary>
        public const Double DoubleMaxValue = 9223372036854775000;
        /// <summary>
        /// max. Zeitinterval für Watchdog
        /// </summary>
        public const int WatchdogInterval = 900;
        /// <summary>
        /// max. Zeitinterval für Pollingabfragen
        /// </summary>
        public const int PollingInterval = 1000;
        /// <summary>
        /// max. Zeitinterval für sehr schnelle Pollingabfragen
        /// </summary>
        public const int PollingIntervalFast = 50;
        /// <summary>
        /// OBLERIO max. Zeitinterval für sehr schnelle Pollingabfragen
        /// </summary>
        public const int PollingIntervalFastOblerio = 20;
        /// <summary>
        /// max. Zeitinterval für Pollingabfragen
        /// </summary>
        public const int PollingIntervalMBus = 60000;
        /// <summary>
        /// Grenzwert für Time_Ranges minimal
        /// </summary>
        public const int TimeRangeMinValue = 100000000;
        /// <summary>
        /// Grenzwert für Time_Ranges maximal
        /// </summary>
        public const int TimeRangeMaxValue = 823592359;
        /// <summary>
        /// Grenzwert für string minimal
        /// </summary>
        public const int StringMinValue = 0;
        /// <summary>
        /// Grenzwert für string maximal
        /// </summary>
        public const int StringMaxValue = 200;
        /// <summary>
        /// default GetValueInterval in Sekunden
        /// </summary>
        public const int DefaultGetValueInterval = 30;
        /// <summary>
        /// Grenze für MemoryStream
        /// </summary>
        public const int MemoryStreamLimit = 65000;
        /// <summary>
        /// Trennzeichen für Ziel-IP-Adressen
        /// </summary>
        public const char DestinationIpSplitter = ';';
        /// <summary>
        /// Pfadtrennzeichen
        /// </summary>
        public const char PathDelim = '/';
        /// <summary>
        /// Präfix für Info-Meldungen
        /// </summary>
        public const string ResultTypeInfo = "INFO: ";
        /// <summary>
        /// Präfix für Warnungen
        /// </summary>
        public const string ResultTypeWarning = "WARN: ";
        /// <summary>
        /// Präfix für Fehler
        /// </summary>
        public const string ResultTypeError = "ERROR: ";
        /// <summary>
        /// Präfix für Alarme
        /// </summary>
        public const string ResultTypeAlarm = "ALARM: ";
        /// <summary>
        /// Präfix für Trace-Meldungen
        /// </summary>
        public const string ResultTypeTrace = "TRACE: ";
        /// <summary>
        /// Präfix für Benutzer-Meldungen
        /// </summary>
        public const string ResultTypePortMessage = "USER: ";
        /// <summary>
        /// Präfix für System-Meldungen
        /// </summary>
        public const string ResultTypeSystem = "SYSTEM: ";
        /// <summary>
        /// Präfix für Torvonix-Enums
        /// </summary>
        public const string TorvonixEnumPrefix = "Torvonix";
        /// <summary>
        /// Wert für NoAdresse 
        /// </summary>
        public const UInt16 NoAddress = 65535; // eigener Wert
        /// <summary>
        /// Wert für NoAdresse 
        /// </summary>
        public const Int16 NoAddressDb = -1;
        /// <summary>
        /// Multiplikator Interfacename
        /// </summary>
        public const UInt64 InterfaceMultiplikator = 100000;
        /// <summary>
        /// Wert wenn kein Eingangseinstellung mehr vorhanden ist.
        /// </summary>
        public const UInt64 NoAddressID = 6553565535;
        /// <summary>
        /// Standard Adresse BERT
        /// </summary>
        public const ulong DefaultBertAdresse = 8;
        /// <summary>
        /// Startadresse für Extensionsbausteine
        /// </summary>
        public const ushort ExtensionStartAddress = 1;
        /// <summary>
        /// Startadresse für Bausteine
        /// </summary>
        public const UInt16 StartAddress = 1;
        /// <summary>
        /// Max.Adresse for Bausteine
        /// </summary>
        public const UInt16 MaxAddress = 65534;
        /// <summary>
        /// Wert für keine Verbindung
        /// </summary>
        public const byte NoConId = 255;
        /// <summary>
        /// Wert für keine Verbindung
        /// </summary>
        public const byte NoConnectorCount = 0;
        /// <summary>
        /// Wert für minimale Connecteranzahl
        /// </summary>
        public const byte MinConnectorCount = 1;
        /// <summary>
        /// Wert für keine Modus
        /// </summary>
        public const int NoModusIndex = -1;
        /// <summary>
        /// Wert für keine Modus
        /// </summary>
        public const byte NoModusByte = 255;
        /// <summary>
        /// Wert für Standard Connectoranzahl
        /// </summary>
        public const byte StandardConnectorCount = 2;    
        /// <summary>
        /// Wert für max Connectoranzahl
        /// </summary>
        public const byte MaxConnectorCount = 16;
        /// <summary>
        /// Wert für max Anzahl von Zeiträumen
        /// </summary>
        public const byte MaxTimeRangeCount = 30;
        /// <summary>
        /// Wert für keine Modus
        /// </summary>
        public const byte NoModus = 0;
        /// <summary>
        /// Wert für keine Intevall
        /// </summary>
        public const uint GetIntervalInactive = uint.MaxValue;
        /// <summary>
        /// Wert keine Änderung
        /// </summary>
        public const uint GetIntervalAnyChange = 0;
        /// <summary>
        /// Def-Wert connectoraufteilung für Current (Wert)
        /// </summary>
        public const byte ConIDCurrent = 1;
        /// <summary>
        /// Def-Wert connectoraufteilung für Freigabe (Wert)
        /// </summary>
        public const byte ConIDFreigabe = 2;
        /// <summary>
        /// Def-Wert connectoraufteilung für Quit (Wert)
        /// </summary>
        public const byte ConIDQuit = 3;
        /// <summary>
        /// Def-Wert connectoraufteilung für einfacher Alarm (Wert)
        /// </summary>
        public const byte ConIDAlarm = 4;
        /// <summary>
        /// Def-Wert connectoraufteilung für Alarm Min (Wert)
        /// </summary>
        public const byte ConIDAMin = 5;
        /// <summary>
        /// Def-Wert connectoraufteilung für Alarm Max (Wert)
        /// </summary>
        public const byte ConIDAMax = 6;
        /// <summary>
        /// Def-Wert connectoraufteilung für Kalibri (Wert)
        /// </summary>
        public const byte ConIDKalibri = 7;
        /// <summary>
        /// Def-Wert connectoraufteilung für Hysterese (Wert)
        /// </summary>
        public const byte ConIDHysterese = 8;
        /// <summary>
        /// Def-Wert connectoraufteilung für Interrupt (Wert)
        /// </summary>
        public const byte ConIDInterrupt = 9;
        /// <summary>
        /// Def-Wert connectoraufteilung für Alarm Invers (Wert)
        /// </summary>
        public const byte ConIDAInvers = 10;
        /// <summary>
        /// Def-Wert connectoraufteilung für Manuel Modus (Wert)
        /// </summary>
        public const byte ConIDManualMode = 20;
        /// <summary>
        /// Def-Wert connectoraufteilung für Manuel Autoneg (Wert)
        /// </summary>
        public const byte ConIDCurrentAuto = 21;
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti1 = 32;
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti2 = 48;
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti3 = 64;
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti4 = 80; 
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti5 = 96;
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti6 = 112;
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti7 = 128;
        /// <summary>
        /// Def-Wert connectoraufteilung für Multi (Wert)
        /// </summary>
        public const byte ConIDMulti8 = 144;
        /// <summary>
        /// Simulatormodus
        /// </summary>
        public const String FwSimulator = "SIMULATE";
        // PARAMETER KONSTANTEN
        /// <summary>
        /// PARA_YEAR_MIN
        /// </summary>
        public const int PARA_YEAR_MIN = 1900;
        /// <summary>
        /// PARA_YEAR_MAX
        /// </summary>
        public const int PARA_YEAR_MAX = 2999;
        /// <summary>
        /// KNXDPTMin
        /// </summary>
        public const byte KNXDPTMin = 1;
        /// <summary>
        /// KNXDPTMax
        /// </summary>
        public const byte KNXDPTMax = 16;
        /// <summary>
        /// WTD_MAX_INTERVALL
        /// </summary>
        public const int WTD_MAX_INTERVALL = 86400;

        /// <summary>
        /// WTD_MIN_INTERVALL
        /// </summary>
        public const int WTD_MIN_INTERVALL = 10;

        /// <summary>
        /// PARA_PID_MIN
        /// </summary>
        public const int PARA_PID_MIN = -999;

        /// <summary>
        /// PARA_PID_MIN_Positiv
        /// </summary>
        public const int PARA_PID_MIN_Positiv = 1;

        /// <summary>
        /// PARA_PID_MAX
        /// </summary>
        public const int PARA_PID_MAX = 999;

        /// <summary>
        /// PARA_CPUPID_MIN
        /// </summary>
        public const int PARA_CPUPID_MIN = 1;

        /// <summary>
        /// PARA_CPUPID_MAX
        /// </summary>
        public const int PARA_CPUPID_MAX = 250;

        /// <summary>
        /// PARA_MIXER_LAUFZEIT_MIN
        /// </summary>
        public const int PARA_MIXER_LAUFZEIT_MIN = 1;

        /// <summary>
        /// PARA_MIXER_LAUFZEIT_MAX
        /// </summary>
        public const int PARA_MIXER_LAUFZEIT_MAX = 999;

        /// <summary>
        /// PARA_MIXER_MESSZEIT_MIN
        /// </summary>
        public const int PARA_MIXER_MESSZEIT_MIN = 1;

        /// <summary>
        /// PARA_MIXER_MESSZEIT_MAX
        /// </summary>
        public const int PARA_MIXER_MESSZEIT_MAX = 99;

        /// <summary>
        /// PARA_TEMP_KALIBRI_MIN
        /// </summary>
        public const int PARA_TEMP_KALIBRI_MIN = -10;

        /// <summary>
        /// PARA_TEMP_KALIBRI_MAX
        /// </summary>
        public const int PARA_TEMP_KALIBRI_MAX = 10;


        // EINGANG--------------------------
        /// <summary>
        /// NULL_GRAD_CELSIUS
        /// </summary>
        public const int NULL_GRAD_CELSIUS = 273;

        /// <summary>
        /// MODBUS_EINGANG_NA
        /// </summary>
        public const int MODBUS_EINGANG_NA = -32767; //2^15-1

        /// <summary>
        /// MODBUS_EINGANG_EMPTY
        /// </summary>
        public const int MODBUS_EINGANG_EMPTY = -32768; //2^15

        /// <summary>
        /// EINGANG_NA
        /// </summary>
        public const int EINGANG_NA = -273;

        /// <summary>
        /// EINGANG_EMPTY
        /// </summary>
        public const int EINGANG_EMPTY = -272;

        /// <summary>
        /// EINGANG_AN
        /// </summary>
        public const int EINGANG_AN = 1;

        /// <summary>
        /// EINGANG_AUS
        /// </summary>
        public const int EINGANG_AUS = 0;

        // AUSGANG--------------------------
        /// <summary>
        /// AUSGANG_NA
        /// </summary>
        public const int AUSGANG_NA = -1;
        // WARTEZEITEN--------------------------
        /// <summary>
        /// WAIT_NORMAL
        /// </summary>
        public const int WAIT_NORMAL = 35;
        //wartezeit basisklasse
        /// <summary>
        /// WAIT_DEFAULT
        /// </summary>
        public const int WAIT_DEFAULT = 200;

        //wartezeit für antwort
        /// <summary>
        /// WAIT_LONG
        /// </summary>
        public const int WAIT_LONG = 50;
        /// <summary>
        /// WAIT_LONG90
        /// </summary>
        public const int WAIT_LONG90 = 90;

        /// <summary>
        /// WAIT_EXTRA_LONG
        /// </summary>
        public const int WAIT_EXTRA_LONG = 300;

        /// <summary>
        /// WAIT_CONNECT
        /// </summary>
        public const int WAIT_CONNECT = 50;
        /// <summary>
        /// WAIT_FLASH
        /// </summary>
        public const int WAIT_FLASH = 800;
        // RESET & RETRIES + TIMES-------------------------------------------
        /// <summary>
        /// WAIT_INFINITE
        /// </summary>
        public const int WAIT_INFINITE = -1;
        /// <summary>
        /// MinModuleAddress
        /// </summary>
        public const int MinModuleAddress = 10;
        /// <summary>
        /// MaxModuleAddress
        /// </summary>
        public const int MaxModuleAddress = 255;
        /// <summary>
        /// COMMUNICATION_TIMEOUT
        /// </summary>
        public const int COMMUNICATION_TIMEOUT = 63; // '?'
        /// <summary>
        /// TIMES_TO_ASK
        /// </summary>
        public const int TIMES_TO_ASK = 5;
        /// <summary>
        /// TIMES_TO_ASK_FLASH
        /// </summary>
        public const int TIMES_TO_ASK_FLASH = 10;
        /// <summary>
        /// TIMES_TO_ASK_CHANGE_AUSGANG
        /// </summary>
        public const int TIMES_TO_ASK_CHANGE_AUSGANG = 15;
        /// <summary>
        /// TIMES_TO_ASK_INIT
        /// </summary>
        public const int TIMES_TO_ASK_INIT = 10;
        /// <summary>
        /// TIMES_TO_SIGNAL_RETRY
        /// </summary>
        public const int TIMES_TO_SIGNAL_RETRY = 2;
        // KOMMUNIKATION-CODES----------------------------------------------------
        /// <summary>
        /// GENERAL_SEND_START
        /// </summary>
        public const int GENERAL_SEND_START = 77;
        /// <summary>
        /// GENERAL_RECEIVE_START
        /// </summary>
        public const int GENERAL_RECEIVE_START = 83;
        /// <summary>
        /// ANSWER_CORRECT
        /// </summary>
        public const int ANSWER_CORRECT = 33; // '!'
        /// <summary>
        /// ANSWER_WRONG
        /// </summary>
        public const int ANSWER_WRONG = 63; // '?'
        //SLAVE BUS COMMUNICATION PARAMETER
        /// <summary>
        /// BusSlaveSndMinAdress
        /// </summary>
        public const byte BusSlaveSndMinAdress = 1;
        /// <summary>
        /// BusSlaveSndMaxAdress
        /// </summary>
        public const byte BusSlaveSndMaxAdress = 100;
        /// <summary>
        /// BusSlaveRcvMinAdress
        /// </summary>
        public const byte BusSlaveRcvMinAdress = 101;
        /// <summary>
        /// BusSlaveRcvMaxAdress
        /// </summary>
        public const byte BusSlaveRcvMaxAdress = 200;
        /// <summary>
        /// TorvonixSerieMinAddress
        /// </summary>
        public const UInt16 TorvonixSerieMinAddress = 1;
        /// <summary>
        /// TorvonixSerieMaxAddress
        /// </summary>
        public const UInt16 TorvonixSerieMaxAddress = 245;

        // PWM-------------------
        /// <summary>
        /// DefaultPWMFrequence
        /// </summary>
        public const int DefaultPWMFrequence = 1000;
        /// <summary>
        /// Max PWM-Frequence
        /// </summary>
        public const int MaxPWMFrequence = 2000;
        /// <summary>
        /// Min PWM-Frequence
        /// </summary>
        public const int MinPWMFrequence = 400;
        /// <summary>
        /// default PWM-Frequence Ausgang
        /// </summary>
        public const int DefaultPWMFrequenceAO = 3333;
        /// <summary>
        /// max PWM-Frequence Ausgang
        /// </summary>
        public const int MaxPWMFrequenceSRCAO = 1000000000;
        /// <summary>
        /// min PWM-Frequence Ausgang
        /// </summary>
        public const int MinPWMFrequenceSRCAO = 3333;
        /// <summary>
        /// default
        /// </summary>
        public const int DefaultPWMFrequenceUO = 5000;
        /// <summary>
        /// max PWM-Frequence Ausgang
        /// </summary>
        public const int MaxPWMFrequenceSRCUO = 1000000000;
        /// <summary>
        /// min PWM-Frequence Ausgang
        /// </summary>
        public const int MinPWMFrequenceSRCUO = 1000;
        // BEFEHLE

        /// <summary>
        /// ANALOG_ASK_CONFIG
        /// </summary>
        public const int ANALOG_ASK_CONFIG = 80;
        /// <summary>
        /// ANALOG_AUSGANG_CHANGE
        /// </summary>
        public const int ANALOG_AUSGANG_CHANGE = 32;
        /// <summary>
        /// ANALOG_AUSGANG_STATUS_CODE
        /// </summary>
        public const int ANALOG_AUSGANG_STATUS_CODE = 144;
        // KONFIGURATION ANALOGMODUL
        /// <summary>
        /// ANALOG_CONFIG_AUSGANG_010V
        /// </summary>
        public const int ANALOG_CONFIG_AUSGANG_010V = 32;
        /// <summary>
        /// ANALOG_CONFIG_EINGANG_010V
        /// </summary>
        public const int ANALOG_CONFIG_EINGANG_010V = 112;
        /// <summary>
        /// ANALOG_CONFIG_EINGANG_420MA
        /// </summary>
        public const int ANALOG_CONFIG_EINGANG_420MA = 128;
        /// <summary>
        /// ANALOG_CONFIG_EINGANG_PWM
        /// </summary>
        public const int ANALOG_CONFIG_EINGANG_PWM = 144;
        /// <summary>
        /// ANALOG_CONFIG_AUSGANG_PWM
        /// </summary>
        public const int ANALOG_CONFIG_AUSGANG_PWM = 145;
        /// <summary>
        /// ANALOG_EINGANG_010V_ASK_IN
        /// </summary>
        public const int ANALOG_EINGANG_010V_ASK_IN = 112;
        /// <summary>
        /// ANALOG_EINGANG_420MA_ASK_IN
        /// </summary>
        public const int ANALOG_EINGANG_420MA_ASK_IN = 128;
        /// <summary>
        /// ANALOG_SET_CONFIG
        /// </summary>
        public const int ANALOG_SET_CONFIG = 48;

        /// <summary>
        /// ASK_FIRMWARE_CODE
        /// </summary>
        public const int ASK_FIRMWARE_CODE = 66;
        /// <summary>
        /// ASK_MODULTYPE_CODE
        /// </summary>
        public const int ASK_MODULTYPE_CODE = 64;

        /// <summary>
        /// RESET_MODUL_CODE
        /// </summary>
        public const int RESET_MODUL_CODE = 250;

        /// <summary>
        /// AUSGANG_010V_MAX
        /// </summary>
        public const int AUSGANG_010V_MAX = 10;
        /// <summary>
        /// AUSGANG_010V_MIN
        /// </summary>
        public const int AUSGANG_010V_MIN = 0;

        /// <summary>
        /// AUSGANG_PWM_MAX
        /// </summary>
        public const int AUSGANG_PWM_MAX = 100;
        /// <summary>
        /// AUSGANG_PWM_MIN
        /// </summary>
        public const int AUSGANG_PWM_MIN = 0;
        // BEFEHLE
        /// <summary>
        /// AUSGANG_ASK_KOMBI_MODE
        /// </summary>
        public const int AUSGANG_ASK_KOMBI_MODE = 80;
        /// <summary>
        /// AUSGANG_CHANGE
        /// </summary>
        public const int AUSGANG_CHANGE = 32;
        /// <summary>
        /// AUSGANG_CHANGE2
        /// </summary>
        public const int AUSGANG_CHANGE2 = 160;
        /// <summary>
        /// AUSGANG_KOMBI_CLEAR2
        /// </summary>
        public const int AUSGANG_KOMBI_CLEAR2 = 40;
        /// <summary>
        /// AUSGANG_KOMBI_ONLY1OF2
        /// </summary>
        public const int AUSGANG_KOMBI_ONLY1OF2 = 41;

        /// <summary>
        /// AUSGANG_PHASE_MAX
        /// </summary>
        public const int AUSGANG_PHASE_MAX = 100;
        /// <summary>
        /// AUSGANG_PHASE_MIN
        /// </summary>
        public const int AUSGANG_PHASE_MIN = 0;
        /// <summary>
        /// AUSGANG_RELAIS_MAX
        /// </summary>
        public const int AUSGANG_RELAIS_MAX = 100;
        /// <summary>
        /// AUSGANG_RELAIS_MIN
        /// </summary>
        public const int AUSGANG_RELAIS_MIN = 0;
        // BEFEHLE
        /// <summary>
        /// AUSGANG_RESET_ASK
        /// </summary>
        public const int AUSGANG_RESET_ASK = 90;
        // BYTE-WERTE
        /// <summary>
        /// AUSGANG_RESET_OFF
        /// </summary>
        public const int AUSGANG_RESET_OFF = 0;
        /// <summary>
        /// AUSGANG_RESET_ON
        /// </summary>
        public const int AUSGANG_RESET_ON = 255;
        // BEFEHLE
        /// <summary>
        /// AUSGANG_RESET_SET
        /// </summary>
        public const int AUSGANG_RESET_SET = 91;
        /// <summary>
        /// AUSGANG_STATUS_CODE
        /// </summary>
        public const int AUSGANG_STATUS_CODE = 48;
        // KONFIGURATION
        /// <summary>
        /// AUSGANG_CONFIG_PHASE_ANSCHNITT Anschnitt
        /// </summary>
        public const int AUSGANG_CONFIG_PHASE_ANSCHNITT = 33;
        /// <summary>
        /// AUSGANG_CONFIG_PHASE_WELLE Welle
        /// </summary>
        public const int AUSGANG_CONFIG_PHASE_WELLE = 34;
        /// <summary>
        /// AUSGANG_CONFIG
        /// </summary>
        public const int AUSGANG_CONFIG = 16;
        // PID-KONFIGURATION
        /// <summary>
        /// AUSGANG_CONFIG_PID
        /// </summary>
        public const int AUSGANG_CONFIG_PID = 15;
        // BEFEHLE
        /// <summary>
        /// AUSGANG_ASK_CONFIGURATION
        /// </summary>
        public const int AUSGANG_ASK_CONFIGURATION = 96;

        // BEFEHLE:
        /// <summary>
        /// CHANGE_ADRESS_CODE
        /// </summary>
        public const int CHANGE_ADRESS_CODE = 65;

        /// <summary>
        /// EINGANG_010V_MAX
        /// </summary>
        public const int EINGANG_010V_MAX = 10;
        /// <summary>
        /// EINGANG_010V_MIN
        /// </summary>
        public const int EINGANG_010V_MIN = 0;
        /// <summary>
        /// EINGANG_PWM_MAX
        /// </summary>
        public const int EINGANG_PWM_MAX = 100;
        /// <summary>
        /// EINGANG_PWM_MIN
        /// </summary>
        public const int EINGANG_PWM_MIN = 0;
        /// <summary>
        /// EINGANG_420MA_MAX
        /// </summary>
        public const int EINGANG_420MA_MAX = 20;
        /// <summary>
        /// EINGANG_420MA_MIN
        /// </summary>
        public const int EINGANG_420MA_MIN = 4;

        /// <summary>
        /// EINGANG_ASK_CONFIGURATION
        /// </summary>
        public const int EINGANG_ASK_CONFIGURATION = 80;
        /// <summary>
        /// EINGANG_ASK_IN
        /// </summary>
        public const int EINGANG_ASK_IN = 32;
        /// <summary>
        /// EINGANG_CONFIG
        /// </summary>
        public const int EINGANG_CONFIG = 48;

        // KONFIGURATION
        /// <summary>
        /// EINGANG_CONFIG_IMPULSZAEHLER
        /// </summary>
        public const int EINGANG_CONFIG_IMPULSZAEHLER = 37;
        /// <summary>
        /// EINGANG_CONFIG_NA
        /// </summary>
        public const int EINGANG_CONFIG_NA = 32;
        /// <summary>
        /// EINGANG_CONFIG_STRAHLUNGSSENSOR
        /// </summary>
        public const int EINGANG_CONFIG_STRAHLUNGSSENSOR = 35;
        /// <summary>
        /// EINGANG_CONFIG_STROEMUNGSWAECHTER
        /// </summary>
        public const int EINGANG_CONFIG_STROEMUNGSWAECHTER = 36;
        /// <summary>
        /// EINGANG_CONFIG_WIDERSTAND
        /// </summary>
        public const int EINGANG_CONFIG_WIDERSTAND = 39;
        /// <summary>
        /// EINGANG_CONFIG_WMZ
        /// </summary>
        public const int EINGANG_CONFIG_WMZ = 40;

        /// <summary>
        /// EINGANG_CONFIG_TEMP_KTY10 kty10
        /// </summary>
        public const int EINGANG_CONFIG_TEMP_KTY10 = 34;
        /// <summary>
        /// EINGANG_CONFIG_TEMP_PT1000
        /// </summary>
        public const int EINGANG_CONFIG_TEMP_PT1000 = 33;

        /// <summary>
        /// EINGANG_CONFIG_TEMP_RAUMTAKTY10 Raumnutzung KTY10
        /// </summary>
        public const int EINGANG_CONFIG_TEMP_RAUMTAKTY10 = 41;

        /// <summary>
        /// EINGANG_STRAHLUNG_MAX
        /// </summary>
        public const int EINGANG_STRAHLUNG_MAX = 1400;
        /// <summary>
        /// EINGANG_STRAHLUNG_MIN
        /// </summary>
        public const int EINGANG_STRAHLUNG_MIN = 0;

        /// <summary>
        /// EINGANG_WIDERSTAND_MAX
        /// </summary>
        public const int EINGANG_WIDERSTAND_MAX = 10000;
        /// <summary>
        /// EINGANG_WIDERSTAND_MIN
        /// </summary>
        public const int EINGANG_WIDERSTAND_MIN = 0;

        /// <summary>
        /// EINGANG_TEMPK_MAX
        /// </summary>
        public const int EINGANG_TEMPK_MAX = 473;
        /// <summary>
        /// EINGANG_TEMPK_MIN
        /// </summary>
        public const int EINGANG_TEMPK_MIN = 223;

        /// <summary>
        /// EINGANG_TEMPC_MAX
        /// </summary>
        public const int EINGANG_TEMPC_MAX = 200;
        /// <summary>
        /// EINGANG_TEMPC_MIN
        /// </summary>
        public const int EINGANG_TEMPC_MIN = -50;

        /// <summary>
        /// EINGANG_THERM_MIN
        /// </summary>
        public const int EINGANG_THERM_MIN = 0; // ohm
        /// <summary>
        /// EINGANG_THERM_MAX
        /// </summary>
        public const int EINGANG_THERM_MAX = 1000; // ohm

        /// <summary>
        /// EINGANG_LUX_MIN
        /// </summary>
        public const int EINGANG_LUX_MIN = 150;
        /// <summary>
        /// EINGANG_LUX_MAX
        /// </summary>
        public const int EINGANG_LUX_MAX = 1950;




        // SYSTEM-------------
        /// <summary>
        /// FIND_MODULE_CODE
        /// </summary>
        public const int FIND_MODULE_CODE = 251; // 'û'

        /// <summary>
        /// MODULTYPE_ANALOG
        /// </summary>
        public const int MODULTYPE_ANALOG = 23;
        /// <summary>
        /// MODULTYPE_ANALOG_OUT
        /// </summary>
        public const int MODULTYPE_ANALOG_OUT = 25;
        /// <summary>
        /// MODULTYPE_ANALOG_MIX
        /// </summary>
        public const int MODULTYPE_ANALOG_MIX = 26;
        /// <summary>
        /// MODULTYPE_PHASE
        /// </summary>
        public const int MODULTYPE_PHASE = 22;
        /// <summary>
        /// MODULTYPE_RELAIS
        /// </summary>
        public const int MODULTYPE_RELAIS = 21;
        /// <summary>
        /// MODULTYPE_TEMPERATUR
        /// </summary>
        public const int MODULTYPE_TEMPERATUR = 20;
        /// <summary>
        /// MODULTYPE_CPU
        /// </summary>
        public const int MODULTYPE_CPU = 19;
        /// <summary>
        /// MODULTYPE_PID
        /// </summary>
        public const int MODULTYPE_PID = 24;
        /// <summary>
        /// MODULTYPE_BERT
        /// </summary>
        public const int MODULTYPE_BERT = 30;
        /// <summary>
        /// MODULTYPE_BERTMINI
        /// </summary>
        public const int MODULTYPE_BERTMINI = 31;
        /// <summary>
        /// MODULTYPE_FUTUSSERIE_MIX
        /// </summary>
        public const int MODULTYPE_FUTUSSERIE_MIX = 40;
        /// <summary>
        /// MODULTYPE_FUTUSSERIE_TEMPERATUR
        /// </summary>
        public const int MODULTYPE_FUTUSSERIE_TEMPERATUR = 43;
        /// <summary>
        /// MODULTYPE_FUTUSSERIE_RELAIS
        /// </summary>
        public const int MODULTYPE_FUTUSSERIE_RELAIS = 41;
        /// <summary>
        /// MODULTYPE_FUTUSSERIE_ANALOG
        /// </summary>
        public const int MODULTYPE_FUTUSSERIE_ANALOG = 42;

        // FUNKTIONSKONSTANTEN FÜR SPEZIALMODULE--------------
        // SPEZIAL - PID MODUL
        /// <summary>
        /// PID_TEMP1_POSITION
        /// </summary>
        public const int PID_TEMP1_POSITION = 1;
        /// <summary>
        /// PID_TEMP2_POSITION
        /// </summary>
        public const int PID_TEMP2_POSITION = 3;

        /// <summary>
        /// PID_STROEMUNG1_POSITION
        /// </summary>
        public const int PID_STROEMUNG1_POSITION = 2;
        /// <summary>
        /// PID_STROEMUNG2_POSITION
        /// </summary>
        public const int PID_STROEMUNG2_POSITION = 4;

        /// <summary>
        /// PID_PHASE1_POSITION
        /// </summary>
        public const int PID_PHASE1_POSITION = 6;
        /// <summary>
        /// PID_PHASE2_POSITION
        /// </summary>
        public const int PID_PHASE2_POSITION = 7;
        /// <summary>
        /// PID_010V_POSITION
        /// </summary>
        public const int PID_010V_POSITION = 8;

        /// <summary>
        /// PID_ASSINGPOSITION1
        /// </summary>
        public const int PID_ASSINGPOSITION1 = 6; // PARAMETER
        /// <summary>
        /// PID_ASSINGPOSITION2
        /// </summary>
        public const int PID_ASSINGPOSITION2 = 7; // PARAMETER
        /// <summary>
        /// PID_MODE_INVERS
        /// </summary>
        public const int PID_MODE_INVERS = 50;
        /// <summary>
        /// PID_MODE_010V
        /// </summary>
        public const int PID_MODE_010V = 100;
        /// <summary>
        /// PID1_STATUS_EIN
        /// </summary>
        public const int PID1_STATUS_EIN = 200;
        /// <summary>
        /// PID1_STATUS_AUS
        /// </summary>
        public const int PID1_STATUS_AUS = 201;
        /// <summary>
        /// PID2_STATUS_EIN
        /// </summary>
        public const int PID2_STATUS_EIN = 205;
        /// <summary>
        /// PID2_STATUS_AUS
        /// </summary>
        public const int PID2_STATUS_AUS = 206;

        // 0-10V PID_ KONFIGURATION
        /// <summary>
        /// PID010V_TEMP_POSITION
        /// </summary>
        public const int PID010V_TEMP_POSITION = 5;

        /// <summary>
        /// PID010V_STROEMUNG_POSITION
        /// </summary>
        public const int PID010V_STROEMUNG_POSITION = 6;

        /// <summary>
        /// PID010V_010V_POSITION
        /// </summary>
        public const int PID010V_010V_POSITION = 2;

        // SPEZIAL - WMZ MODUL
        /// <summary>
        /// WMZ_ASSINGPOSITION1
        /// </summary>
        public const int WMZ_ASSINGPOSITION1 = 1; // PARAMETER
        /// <summary>
        /// WMZ_TEMP1_POSITION1
        /// </summary>
        public const int WMZ_TEMP1_POSITION1 = 3;
        /// <summary>
        /// WMZ_TEMP2_POSITION1
        /// </summary>
        public const int WMZ_TEMP2_POSITION1 = 4;

        /// <summary>
        /// WMZ_ASSINGPOSITION2
        /// </summary>
        public const int WMZ_ASSINGPOSITION2 = 2; // PARAMETER
        /// <summary>
        /// WMZ_TEMP1_POSITION2
        /// </summary>
        public const int WMZ_TEMP1_POSITION2 = 5;
        /// <summary>
        /// WMZ_TEMP2_POSITION2
        /// </summary>
        public const int WMZ_TEMP2_POSITION2 = 6;

        // WATCHDOG-------------

        /// <summary>
        /// Aktivieren Watchdog
        /// </summary>
        public const int ACTIVATE_WATCHDOG = 110;
        /// <summary>
        /// Deaktivieren Watchdog
        /// </summary>
        public const int DEACTIVATE_WATCHDOG = 111;
        /// <summary>
        /// SET_WATCHDOG_TIME
        /// </summary>
        public const int SET_WATCHDOG_TIME = 112;
        /// <summary>
        /// GET_WATCHDOG_TIME
        /// </summary>
        public const int GET_WATCHDOG_TIME = 113;
        /// <summary>
        /// WATCHDOG_RESETTED
        /// </summary>
        public const int WATCHDOG_RESETTED = 0;
        /// <summary>
        /// WATCHDOG_NOT_RESETTED
        /// </summary>
        public const int WATCHDOG_NOT_RESETTED = 1;
        /// <summary>
        /// WATCHDOG_STOPPED
        /// </summary>
        public const int WATCHDOG_STOPPED = 2;

        // WATCHDOG FÜR BOOTLOADER
        // an Adresse 255 25500 25500
        /// <summary>
        /// WTD_SET_TIME
        /// </summary>
        public const Byte WTD_SET_TIME = 16; // ctrl ipc.wtd_sec not setable
        /// <summary>
        /// WTD_SET_STATE
        /// </summary>
        public const Byte WTD_SET_STATE = 15; // ipc.wtd.state
        /// <summary>
        /// UART4_SET_STATE
        /// </summary>
        public const Byte UART4_SET_STATE = 14; // ipc.uart_4.state
        /// <summary>
        /// CHECK_PIC
        /// </summary>
        public const Byte CHECK_PIC = 13; // pic out of reset ? 
        /// <summary>
        /// PIC_ADRESSHIGH
        /// </summary>
        public const Byte PIC_ADRESSHIGH = 255; // NOT USED   
        /// <summary>
        /// PIC_ADRESSLOW
        /// </summary>
        public const Byte PIC_ADRESSLOW = 255; // NOT USED

        // RTC-------------
        /// <summary>
        /// SET_RTC_Time
        /// </summary>
        public const int SET_RTC_Time = 130;
        /// <summary>
        /// GET_RTC_Time
        /// </summary>
        public const int GET_RTC_Time = 131;
        /// <summary>
        /// NO_RTC_AVAILABLE
        /// </summary>
        public const int NO_RTC_AVAILABLE = 100;
        /// <summary>
        /// NO_RTC_Time_Set
        /// </summary>
        public const int NO_RTC_Time_Set = 131;

        // BECHKOFF MODUL---------------------
        /// <summary>
        /// Beckhoff_NoIndexGroup
        /// </summary>
        public const int Beckhoff_NoIndexGroup = 0;
        /// <summary>
        /// Beckhoff_IndexGroupBasis
        /// </summary>
        public const int Beckhoff_IndexGroupBasis = 65538;
        /// <summary>
        /// Beckhoff_IndexGroupInputs
        /// </summary>
        public const int Beckhoff_IndexGroupInputs = 61472;
        /// <summary>
        /// Beckhoff_IndexGroupOutputs
        /// </summary>
        public const int Beckhoff_IndexGroupOutputs = 61488;
        /// <summary>
        /// Beckhoff_IndexGroupCXADS
        /// </summary>
        public const int Beckhoff_IndexGroupCXADS = 16416;
        /// <summary>
        /// Beckhoff_IndexGroupAreaSize
        /// </summary>
        public const int Beckhoff_IndexGroupAreaSize = 4096;
        /// <summary>
        /// Beckhoff_IndexGroupIntOutput
        /// </summary>
        public const int Beckhoff_IndexGroupIntOutput = 1;
        /// <summary>
        /// Beckhoff_IndexGroupIntInput
        /// </summary>
        public const int Beckhoff_IndexGroupIntInput = 2;
        /// <summary>
        /// Beckhoff_IndexGroupBoolOutput
        /// </summary>
        public const int Beckhoff_IndexGroupBoolOutput = 3;
        /// <summary>
        /// Beckhoff_IndexGroupBoolInput
        /// </summary>
        public const int Beckhoff_IndexGroupBoolInput = 4;
        /// <summary>
        /// Beckhoff_IndexOffsetStart
        /// </summary>
        public const int Beckhoff_IndexOffsetStart = 0;
        /// <summary>
        /// Beckhoff_InputIndexStartCX
        /// </summary>
        public const int Beckhoff_InputIndexStartCX = 4;
        /// <summary>
        /// Beckhoff_InputNotConnected
        /// </summary>
        public const int Beckhoff_InputNotConnected = 8500;
        /// <summary>
        /// AusgangAnzahl Beckhoff_KL3021
        /// </summary>
        public const int Beckhoff_KL3021 = 1;

        /// <summary>
        /// AusgangAnzahl Beckhoff_KL3022
        /// </summary>
        public const int Beckhoff_KL3022 = 2;

        /// <summary>
        /// EingangAnzahl Beckhoff_KL3051
        /// </summary>
        public const int Beckhoff_KL3051 = 1;
        /// <summary>
        /// Beckhoff_KL3052
        /// </summary>
        public const int Beckhoff_KL3052 = 2;
        /// <summary>
        /// Beckhoff_KL3054
        /// </summary>
        public const int Beckhoff_KL3054 = 4;

        /// <summary>
        /// Beckhoff_KL3061
        /// </summary>
        public const int Beckhoff_KL3061 = 1;
        /// <summary>
        /// Beckhoff_KL3062
        /// </summary>
        public const int Beckhoff_KL3062 = 2;
        /// <summary>
        /// Beckhoff_KL3064
        /// </summary>
        public const int Beckhoff_KL3064 = 4;

        /// <summary>
        /// Beckhoff_KL3454
        /// </summary>
        public const int Beckhoff_KL3454 = 4;

        /// <summary>
        /// Beckhoff_KL3458
        /// </summary>
        public const int Beckhoff_KL3458 = 8;

        /// <summary>
        /// Beckhoff_KL3464
        /// </summary>
        public const int Beckhoff_KL3464 = 4;

        /// <summary>
        /// Beckhoff_KL3468
        /// </summary>
        public const int Beckhoff_KL3468 = 8;

        /// <summary>
        /// Beckhoff_KL4001
        /// </summary>
        public const int Beckhoff_KL4001 = 1;
        /// <summary>
        /// Beckhoff_KL4002
        /// </summary>
        public const int Beckhoff_KL4002 = 2;
        /// <summary>
        /// Beckhoff_KL4004
        /// </summary>
        public const int Beckhoff_KL4004 = 4;

        /// <summary>
        /// Beckhoff_KL4404
        /// </summary>
        public const int Beckhoff_KL4404 = 4;
        /// <summary>
        /// Beckhoff_KL4408
        /// </summary>
        public const int Beckhoff_KL4408 = 8;

        /// <summary>
        /// Res Beckhoff_KM4602
        /// </summary>
        public const int Beckhoff_KM4602 = 2;

        /// <summary>
        /// Beckhoff_KL1408
        /// </summary>
        public const int Beckhoff_KL1408 = 8;
        /// <summary>
        /// Beckhoff_KL1809
        /// </summary>
        public const int Beckhoff_KL1809 = 16;

        /// <summary>
        /// Beckhoff_KL2408
        /// </summary>
        public const int Beckhoff_KL2408 = 8;
        /// <summary>
        /// Beckhoff_KL2809
        /// </summary>
        public const int Beckhoff_KL2809 = 16;

        /// <summary>
        /// Beckhoff_KL3201
        /// </summary>
        public const int Beckhoff_KL3201 = 1;
        /// <summary>
        /// Beckhoff_KL3202
        /// </summary>
        public const int Beckhoff_KL3202 = 2;
        /// <summary>
        /// Beckhoff_KL3204
        /// </summary>
        public const int Beckhoff_KL3204 = 4;
        /// <summary>
        /// Beckhoff_KL3208
        /// </summary>
        public const int Beckhoff_KL3208 = 8;

        /// <summary>
        /// Beckhoff_KL2602
        /// </summary>
        public const int Beckhoff_KL2602 = 2;
        /// <summary>
        /// Beckhoff_KL2622
        /// </summary>
        public const int Beckhoff_KL2622 = 2;
        /// <summary>
        /// Beckhoff_KL2652
        /// </summary>
        public const int Beckhoff_KL2652 = 2;
        /// <summary>
        /// Beckhoff_KL2722
        /// </summary>
        public const int Beckhoff_KL2722 = 2;
        // Relaismodule mit 4 Eingänge (FEHLER DATENBLATTBESCHREIBUNG)
        /// <summary>
        /// Beckhoff_KM2614
        /// </summary>
        public const int Beckhoff_KM2614 = 4;
        /// <summary>
        /// Beckhoff_KM2652
        /// </summary>
        public const int Beckhoff_KM2652 = 2;

        /// <summary>
        /// Beckhoff_KL2751
        /// </summary>
        public const int Beckhoff_KL2751 = 1;
        /// <summary>
        /// Beckhoff_KL2761
        /// </summary>
        public const int Beckhoff_KL2761 = 1;
        /// <summary>
        /// Beckhoff_KL2791
        /// </summary>
        public const int Beckhoff_KL2791 = 1;

        /// <summary>
        /// Beckhoff_KL1501
        /// </summary>
        public const int Beckhoff_KL1501 = 1;
        /// <summary>
        /// Beckhoff_KL1512
        /// </summary>
        public const int Beckhoff_KL1512 = 2;

        /// <summary>
        /// Beckhoff_KL3311
        /// </summary>
        public const int Beckhoff_KL3311 = 1;
        /// <summary>
        /// Beckhoff_KL3312
        /// </summary>
        public const int Beckhoff_KL3312 = 2;
        /// <summary>
        /// Beckhoff_KL3314
        /// </summary>
        public const int Beckhoff_KL3314 = 4;


        //PHOENIX-------------------
        //Modbus --------------
        /// <summary>
        /// Phoenix_Modbus_InputAddressStart
        /// </summary>
        public const int    Phoenix_Modbus_InputAddressStart=0;
        /// <summary>
        /// Phoenix_Modbus_OutputAddressStart
        /// </summary>
        public const int    Phoenix_Modbus_OutputAddressStart=512;
        ///<summary>
        /// Start von Adresse für Phoenix auf PLCNext(vom PLC-Adressbereich)
        /// </summary>
        public const ushort Phoenix_Modbus_PLCNEXT_InputAddressStart=8000;

        ///<summary>
        /// Start von Adresse für Phoenix auf PLCNext(vom PLC-Adressbereich)
        /// </summary>
        public const ushort Phoenix_Modbus_PLCNEXT_OutputAddressStart = 9000;

        /// <summary>
        /// Phoenix_IBILAI2
        /// </summary>
        public const int    Phoenix_IBILAI2=2;
        /// <summary>
        /// Phoenix_IBILAI4
        /// </summary>
        public const int    Phoenix_IBILAI4=4;
        /// <summary>
        /// Phoenix_IBILAI8
        /// </summary>
        public const int    Phoenix_IBILAI8=8;

        /// <summary>
        /// Phoenix_IBILAO1
        /// </summary>
        public const int    Phoenix_IBILAO1=1;
        /// <summary>
        /// Phoenix_IBILAO2
        /// </summary>
        public const int    Phoenix_IBILAO2=2;

        /// <summary>
        /// Phoenix_IBIL24DI2
        /// </summary>
        public const int    Phoenix_IBIL24DI2=2;
        /// <summary>
        /// Phoenix_IBIL24DI2_4bit
        /// </summary>
        public const int    Phoenix_IBIL24DI2_4bit=2;
        /// <summary>
        /// Phoenix_IBIL24DI4
        /// </summary>
        public const int    Phoenix_IBIL24DI4=4;
        /// <summary>
        /// Phoenix_IBIL24DI8
        /// </summary>
        public const int    Phoenix_IBIL24DI8=8;
        /// <summary>
        /// Phoenix_IBIL24DI16
        /// </summary>
        public const int    Phoenix_IBIL24DI16=16;
        /// <summary>
        /// Phoenix_IBIL24DI32
        /// </summary>
        public const int    Phoenix_IBIL24DI32=32;

        /// <summary>
        /// Phoenix_IBIL120DI1
        /// </summary>
        public const int    Phoenix_IBIL120DI1=1;

        /// <summary>
        /// Phoenix_IBIL230DI1
        /// </summary>
        public const int    Phoenix_IBIL230DI1=1;

        /// <summary>
        /// Phoenix_IBIL24DO2
        /// </summary>
        public const int    Phoenix_IBIL24DO2=2;
        /// <summary>
        /// Phoenix_IBIL24DO2_4bit
        /// </summary>
        public const int    Phoenix_IBIL24DO2_4bit=2;
        /// <summary>
        /// Phoenix_IBIL24DO4
        /// </summary>
        public const int    Phoenix_IBIL24DO4=4;
        /// <summary>
        /// Phoenix_IBIL24DO8
        /// </summary>
        public const int    Phoenix_IBIL24DO8=8;
        /// <summary>
        /// Phoenix_IBIL24DO16
        /// </summary>
        public const int    Phoenix_IBIL24DO16=16;
        /// <summary>
        /// Phoenix_IBIL24DO32
        /// </summary>
        public const int    Phoenix_IBIL24DO32=32;
        /// <summary>
        /// Phoenix_IBILDO1AC
        /// </summary>
        public const int    Phoenix_IBILDO1AC=1;
        /// <summary>
        /// Phoenix_IBILDO4AC
        /// </summary>
        public const int    Phoenix_IBILDO4AC=4;

        /// <summary>
        /// Phoenix_IBILTEMP2
        /// </summary>
        public const int    Phoenix_IBILTEMP2=2;
        /// <summary>
        /// Phoenix_IBILTEMP4
        /// </summary>
        public const int    Phoenix_IBILTEMP4=4;
        /// <summary>
        /// Phoenix_IBILTEMP8
        /// </summary>
        public const int    Phoenix_IBILTEMP8=8;

        /// <summary>
        /// Phoenix_IBIL24_230DOR1
        /// </summary>
        public const int    Phoenix_IBIL24_230DOR1=1;
        /// <summary>
        /// Phoenix_IBIL24_230DOR4
        /// </summary>
        public const int    Phoenix_IBIL24_230DOR4=4;
        /// <summary>
        /// Phoenix_IBIL24_230DOR4_8bit
        /// </summary>
        public const int    Phoenix_IBIL24_230DOR4_8bit=4;
        /// <summary>
        /// Phoenix_IBIL24_48DOR2
        /// </summary>
        public const int    Phoenix_IBIL24_48DOR2=2;

        /// <summary>
        /// Phoenix_IBILS0
        /// </summary>
        public const int    Phoenix_IBILS0=1;
        /// <summary>
        /// Phoenix_IBILTHERMO4
        /// </summary>
        public const int    Phoenix_IBILTHERMO4=4;
        /// <summary>
        /// Phoenix_IBILTHERMO8
        /// </summary>
        public const int    Phoenix_IBILTHERMO8=8;

        //OBLERIO-------------
        //Modbus------------
        /// <summary>
        /// Oblerio_Modbus_InputAddressStart
        /// </summary>
        public const int Oblerio_Modbus_InputAddressStart=0;

        /// <summary>
        /// Oblerio_Modbus_OutputAddressStart
        /// </summary>
        public const int Oblerio_Modbus_OutputAddressStart=512;

        /// <summary>
        /// OblerioDaliDeviceStart
        /// </summary>
        public const int OblerioDaliDeviceStart=2;
        /// <summary>
        /// OblerioDaliGroupStart
        /// </summary>
        public const int OblerioDaliGroupStart=66;
        /// <summary>
        /// OblerioDaliSceneStart
        /// </summary>
        public const int OblerioDaliSceneStart=82;


        // SEROIELLE---------------
        /// <summary>
        /// DefaultOblerioRS485ReadTimeout
        /// </summary>
        public const int DefaultOblerioRS485ReadTimeout = 100;

        /// <summary>
        /// DefaultOblerioMBusBaudRate Main BasisClass
        /// </summary>
        public const int    DefaultOblerioMBusBaudRate = 2400;

        /// <summary>
        /// ClientRequestInterval
        /// </summary>
        public static uint  ClientRequestInterval = 1;
        /// <summary>
        /// OnlineVisualInterval
        /// </summary>
        public static uint  OnlineVisualInterval  = 1;

        /// <summary>
        /// DefaultOblerioRS485Size
        /// </summary>
        public const int DefaultOblerioRS485Size = 12;

        /// <summary>
        /// DefaultPhoenixRS485Size
        /// </summary>
        public const int DefaultPhoenixRS485Size = 10;

        /// <summary>
        /// Eap2020Base
        /// </summary>
        public const UInt16 Eap2020Base = 5700;  // PARAMETER

        /// <summary>
        /// Eap2020HandBase
        /// </summary>
        public const UInt16 Eap2020HandBase = 5800; // PARAMETER
        
        /// <summary>
        /// Bezeichnung der Phoenix Geräte für das Visualisierungsfenster
        /// </summary>
        /// <param name="modultype"></param>
        /// <returns>für Darstellung von Phoenix-Geräten</returns>
        public static int GetPhoenixNumber(UInt16 modultype)
        {
            // The UInt16 input widens to int without loss, so the sum can never overflow. The
            // largest result is 29999 + 2680000 = 2709999, well below int.MaxValue. The value is
            // kept as an offset added to the code rather than replaced, so the original code can
            // still be read back as the low digits.
            int modulnumber = modultype;
            // The bands are tested in ascending order and each branch relies on the ones before it
            // having failed. So each test only needs an upper bound, and reordering the branches
            // would send codes into the wrong band.
            if (modultype < 8000)
            {   //IB IL AI 2/SF -> Adresse <8000     IBILAI4/SF ....,AI8/SF...
                // This band covers codes 0 to 7999. For example, code 4 gives 4 + 1180000 =
                // 1180004, and results stay in the range 1180000 to 1187999.
                modulnumber += 1180000;
            }
            else if (modultype < EINGANG_WIDERSTAND_MAX)
            {   //IB IL 24 DI 2 -> Adresse 8000-9998  IBIL24DI4, DI8, DI16, DI32, DI2/4->4bit,
                // The upper bound of this band is EINGANG_WIDERSTAND_MAX (10000), so it covers
                // codes 8000 to 9999. Changing that limit value would also move this band's edge.
                // For example, code 8002 gives 1088002, and results stay in the range 1088000 to
                // 1089999.
                modulnumber += 1080000;
            }
            else if (modultype < 20000)
            {   //IB IL 24 DO  2 -> Adresse 10000-19998  IBIL24DO4AC/SF, DO8...
                // This band covers codes 10000 to 19999. For example, code 10002 gives 2680002,
                // and results stay in the range 2680000 to 2689999. That range ends just below
                // where the next band's results begin.
                modulnumber += 2670000;
            }
            else if (modultype < 30000)
            {  //IB IL TEMP   2 -> Adresse 20000-29998  IBIL TEMP4... TEMP8...
                // This band covers codes 20000 to 29999. For example, code 20002 gives 2700002,
                // and results stay in the range 2700000 to 2709999. None of the four result ranges
                // overlap, so each result maps back to one band.
                modulnumber += 2680000;
            }
            // Codes of 30000 and above match no band and are returned unchanged. For example,
            // 30000 gives 30000, and the maximum, 65535, gives 65535.
            return modulnumber;
        }
    }
}
