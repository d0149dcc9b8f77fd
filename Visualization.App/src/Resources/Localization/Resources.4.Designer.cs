namespace Visualization.App.Resources.Localization {
    using System;
    
    
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    public partial class Resources {
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Order IDs should be numbers ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_ERR_ORDER_ID_NAN {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_ERR_ORDER_ID_NAN", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Street cannot be empty ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_ERR_STREET_EMPTY {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_ERR_STREET_EMPTY", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Water content must be between 0.0 % and 100.0 % ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_ERR_WATER_BOUNDS {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_ERR_WATER_BOUNDS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Zip + City cannot be empty ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_ERR_ZIP_EMPTY {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_ERR_ZIP_EMPTY", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Fuel ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_FUEL {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_FUEL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Manufacturers Nr. ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_MANUFACTURER_NR {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_MANUFACTURER_NR", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Order Nr. ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_ORDER_NR {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_ORDER_NR", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Refreshing from device ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_REFRESHING_VALUES {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_REFRESHING_VALUES", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Saving to device ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_SAVING_VALUES {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_SAVING_VALUES", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Street ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_STREET {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_STREET", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Metadata ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_TITLE {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_TITLE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Water content ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_WATERCONTENT {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_WATERCONTENT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Zip + City ähnelt.
        /// </summary>
        public static string TXT_PROTMETA_ZIP_CITY {
            get {
                return ResourceManager.GetString("TXT_PROTMETA_ZIP_CITY", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Recently connected to ähnelt.
        /// </summary>
        public static string TXT_RECENTLYCONNECTED {
            get {
                return ResourceManager.GetString("TXT_RECENTLYCONNECTED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Refresh ähnelt.
        /// </summary>
        public static string TXT_REFRESH {
            get {
                return ResourceManager.GetString("TXT_REFRESH", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Remember login ähnelt.
        /// </summary>
        public static string TXT_REMEMBER_LOGIN {
            get {
                return ResourceManager.GetString("TXT_REMEMBER_LOGIN", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Remove this server from list ähnelt.
        /// </summary>
        public static string TXT_REMOVE_FROM_LIST {
            get {
                return ResourceManager.GetString("TXT_REMOVE_FROM_LIST", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The reporting system is activated ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_ACTIVATED {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_ACTIVATED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Mail address: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_EMAIL {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_EMAIL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Password: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_PWD {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_PWD", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sender address: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_SENDERADDRESS {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_SENDERADDRESS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sender name: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_SENDERNAME {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_SENDERNAME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SMTP host: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_SMTP {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_SMTP", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Time: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_TIME {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_TIME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Time selection: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_TIMESEL {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_TIMESEL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Hourly mean value ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_TIMESEL_HOURLY {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_TIMESEL_HOURLY", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Hourly mean value - always at alarm ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_TIMESEL_HOURLY_ALARM {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_TIMESEL_HOURLY_ALARM", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Daily mean value ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_TIMESEL_IM {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_TIMESEL_IM", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die User Name: ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_LBL_USER {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_LBL_USER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Address ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_SEC_ADDR {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_SEC_ADDR", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SMTP Server ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_SEC_SMTP {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_SEC_SMTP", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Recipients ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_SEC_TIME {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_SEC_TIME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting ähnelt.
        /// </summary>
        public static string TXT_REP_SYS_SEC_TITLE {
            get {
                return ResourceManager.GetString("TXT_REP_SYS_SEC_TITLE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Replace ähnelt.
        /// </summary>
        public static string TXT_REPLACE {
            get {
                return ResourceManager.GetString("TXT_REPLACE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The request is invalid. The provided request identifier or configuration is invalid. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_BAD_REQUEST {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_BAD_REQUEST", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The operation is cancelled. The provided request identifier or configuration is invalid. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_CANCELLED {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_CANCELLED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The response is invalid. The server returned data but it didn&apos;t free the expected format. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_INVALID_RESPONSE {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_INVALID_RESPONSE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The requested resource could not be found. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_NOT_FOUND {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_NOT_FOUND", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Internal server error. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_NOT_IMPLEMENTED {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_NOT_IMPLEMENTED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The requested request identifier is not supported by the remote system. The request should be supported by the server version. Please update your version. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_NOT_SUPPORTED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The service is currently unavailable. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_SERVICE_UNAVAILABLE {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_SERVICE_UNAVAILABLE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The connection is disabled because the server denied any operation. Try to reconnect to the system. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_SYSTEM_LOCKED {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_SYSTEM_LOCKED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The request timed out. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_TIMEOUT {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_TIMEOUT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die This client is not permitted to access the server with the given credentials. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_UNAUTHORIZED {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_UNAUTHORIZED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Some error occured. ähnelt.
        /// </summary>
        public static string TXT_RESPONSE_CODE_UNKNOWN_ERROR {
            get {
                return ResourceManager.GetString("TXT_RESPONSE_CODE_UNKNOWN_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Saving ähnelt.
        /// </summary>
        public static string TXT_SAVING {
            get {
                return ResourceManager.GetString("TXT_SAVING", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Scale ähnelt.
        /// </summary>
        public static string TXT_SCALE {
            get {
                return ResourceManager.GetString("TXT_SCALE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Schema ähnelt.
        /// </summary>
        public static string TXT_SCHEMA {
            get {
                return ResourceManager.GetString("TXT_SCHEMA", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Selected pages will be deleted. These actions cannot be undone.\n\n Do you want to delete the selected schema pages? ähnelt.
        /// </summary>
        public static string TXT_SCHEMA_DELETE_CONFIRMATION_MSG {
            get {
                return ResourceManager.GetString("TXT_SCHEMA_DELETE_CONFIRMATION_MSG", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Pictures (*.png; *.jpeg; *.svg)|*.png; *.jpeg; *.svg|All files (*.*)|*.* ähnelt.
        /// </summary>
        public static string TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER {
            get {
                return ResourceManager.GetString("TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Please select a target page. This field is required to save a link. ähnelt.
        /// </summary>
        public static string TXT_SCHEMA_PAGELINK_NO_SELECTION {
            get {
                return ResourceManager.GetString("TXT_SCHEMA_PAGELINK_NO_SELECTION", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die ZENROVEX Schema files (*.cdeschema) | *.cdeschema|All files (*.*)|*.* ähnelt.
        /// </summary>
        public static string TXT_SCHEMA_SAVE_PAGE_FILE_FILTER {
            get {
                return ResourceManager.GetString("TXT_SCHEMA_SAVE_PAGE_FILE_FILTER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Search ähnelt.
        /// </summary>
        public static string TXT_SEARCH {
            get {
                return ResourceManager.GetString("TXT_SEARCH", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Select a date ähnelt.
        /// </summary>
        public static string TXT_SELECT_DATE {
            get {
                return ResourceManager.GetString("TXT_SELECT_DATE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Select a time ähnelt.
        /// </summary>
        public static string TXT_SELECT_TIME {
            get {
                return ResourceManager.GetString("TXT_SELECT_TIME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No parameter selected ähnelt.
        /// </summary>
        public static string TXT_SELECTION_PARAMETER_DEFAULT_HINT {
            get {
                return ResourceManager.GetString("TXT_SELECTION_PARAMETER_DEFAULT_HINT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Serial ähnelt.
        /// </summary>
        public static string TXT_SERIAL {
            get {
                return ResourceManager.GetString("TXT_SERIAL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Serial over Ethernet ähnelt.
        /// </summary>
        public static string TXT_SERIAL_OVER_ETHERNET {
            get {
                return ResourceManager.GetString("TXT_SERIAL_OVER_ETHERNET", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Equipment ähnelt.
        /// </summary>
        public static string TXT_SETTING_EQUIPMENT {
            get {
                return ResourceManager.GetString("TXT_SETTING_EQUIPMENT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Start automatically ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_AUTO_START {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_AUTO_START", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Connection management ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_CONN_MANAGEMENT {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_CONN_MANAGEMENT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die There exist only a limited numbers of ethernet connections. Per default, only one instance is allowed at the same time. Enable this function if necessary in conjunction with a secure firewall configuration. ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_CONN_MANAGEMENT_DESC {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_CONN_MANAGEMENT_DESC", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die External applications ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_EXT_APPL {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_EXT_APPL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die General ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_GEN {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_GEN", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Information ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_INFO {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_INFO", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die License ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_LIC {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_LIC", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Enable communication ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_OPC_ENABLED {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_OPC_ENABLED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die OPC UA ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_OPC_HEADER {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_OPC_HEADER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The OPC UA server enables communication with an SPS program of this ZENROVEX device. This function is only available with license on devices with integrated SPS. ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_OPC_HINT {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_OPC_HINT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Password ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_OPC_PASSWORD {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_OPC_PASSWORD", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Port ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_OPC_PORT {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_OPC_PORT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die URL ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_OPC_URL {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_OPC_URL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die User Name ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_OPC_USERNAME {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_OPC_USERNAME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting system ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_REP_SYS {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_REP_SYS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Start automatically export when connection is opened ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Auto export starts automatically, if a connection is established to a device which is configured accordingly. This affect for example, restarts of applications. ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT_TOOLTIP {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT_TOOLTIP", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die min ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_MINUTES {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_MINUTES", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die s ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_SECONDS {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_SECONDS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Trend diagram ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Export interval ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_INTERVAL {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_INTERVAL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die When an error occurs, save the data of the ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die minutes after the error ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_AFTER {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_AFTER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die before the error and ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_BEFORE {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_BEFORE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Save data on error ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_ENABLED {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_ENABLED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Target ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TARGET {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TARGET", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Export timeout ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Timeout unit: ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT_UNIT {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT_UNIT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Horizontal axis interval ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_HORIZONTAL {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_HORIZONTAL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Vertical axis interval ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_VERTICAL {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_VERTICAL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Axis ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_AXIS_SETTINGS {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_AXIS_SETTINGS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Export configurations directory ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_CONFIGS_DIRECTORY {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_CONFIGS_DIRECTORY", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Trend diagram ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_HEADER {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_HEADER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Trend cache (records) ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_MAX_CACHE {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The trend cache defines, how many records will be cached per connection at the same time. More records leads to higher local memory usage but improves loading time and reduce network load. It does not restrict potentially export operations. Reset application to free the whole cache. ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_MAX_CACHE_EXPLAINATION {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_EXPLAINATION", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Changing the maximum cache size during a trend export using an external device causes:
        ///
        ///1. Dataloss
        ///2. Inconsistent datasets
        ///3. Corrupted exports
        ///
        ///Do not edit these values while an export is in progress. ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Caution ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die This value defines how many records will be cached per connection at the same time. ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TAB_TREND_MAX_CACHE_PER_CONN_HINT {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TAB_TREND_MAX_CACHE_PER_CONN_HINT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Settings ähnelt.
        /// </summary>
        public static string TXT_SETTINGS_TITLE_APPL {
            get {
                return ResourceManager.GetString("TXT_SETTINGS_TITLE_APPL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Show details ähnelt.
        /// </summary>
        public static string TXT_SHOW {
            get {
                return ResourceManager.GetString("TXT_SHOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Load from file ähnelt.
        /// </summary>
        public static string TXT_SHOW_HISTORY {
            get {
                return ResourceManager.GetString("TXT_SHOW_HISTORY", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die License ähnelt.
        /// </summary>
        public static string TXT_SOFTWARE_LICENSE {
            get {
                return ResourceManager.GetString("TXT_SOFTWARE_LICENSE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Page contains unsaved changes.\n\n Do you really want to remove each page? ähnelt.
        /// </summary>
        public static string TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG {
            get {
                return ResourceManager.GetString("TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Close split screen ähnelt.
        /// </summary>
        public static string TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE {
            get {
                return ResourceManager.GetString("TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Add new statistical tab ähnelt.
        /// </summary>
        public static string TXT_STATISTICTAB_ADD {
            get {
                return ResourceManager.GetString("TXT_STATISTICTAB_ADD", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Close ähnelt.
        /// </summary>
        public static string TXT_STATISTICTAB_CLOSE {
            get {
                return ResourceManager.GetString("TXT_STATISTICTAB_CLOSE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Rename ähnelt.
        /// </summary>
        public static string TXT_STATISTICTAB_RENAME {
            get {
                return ResourceManager.GetString("TXT_STATISTICTAB_RENAME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Image ähnelt.
        /// </summary>
        public static string TXT_SYSTEM_IMAGE {
            get {
                return ResourceManager.GetString("TXT_SYSTEM_IMAGE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The application is not connected to a device. Press the button above to open a connection. ähnelt.
        /// </summary>
        public static string TXT_SYSTEM_NOT_CONNECTED {
            get {
                return ResourceManager.GetString("TXT_SYSTEM_NOT_CONNECTED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die String for requesting SN0, HW0, SW0, POG, ECI, POH ähnelt.
        /// </summary>
        public static string TXT_SYSTEMCONFIG_REQUEST_HEADER {
            get {
                return ResourceManager.GetString("TXT_SYSTEMCONFIG_REQUEST_HEADER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The selected connection is currently in use by a tab with auto export. Closing the connection is not possible until all tabs are closed. Try to close this tab manually to open a connection. ähnelt.
        /// </summary>
        public static string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_AUTO_EXPORT_ENABLED_MSG {
            get {
                return ResourceManager.GetString("TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_AUTO_EXPORT_ENABLED_MSG", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die An operation of this tab is still running. Closing the connection is not possible until all operations are completed. Please try again to close after the end of the operation. ähnelt.
        /// </summary>
        public static string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_EXPORT_MSG {
            get {
                return ResourceManager.GetString("TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_EXPORT_MSG", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Connection in use ähnelt.
        /// </summary>
        public static string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE {
            get {
                return ResourceManager.GetString("TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE", resourceCulture);
            }
        }

        public static string TXT_TEMPLATE {
            get {
                return ResourceManager.GetString("TXT_TEMPLATE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Test ähnelt.
        /// </summary>
        public static string TXT_TEST {
            get {
                return ResourceManager.GetString("TXT_TEST", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Today ähnelt.
        /// </summary>
        public static string TXT_TODAY {
            get {
                return ResourceManager.GetString("TXT_TODAY", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Collapse ähnelt.
        /// </summary>
        public static string TXT_TOOLTIP_COLLAPSE {
            get {
                return ResourceManager.GetString("TXT_TOOLTIP_COLLAPSE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Copy to clipboard ähnelt.
        /// </summary>
        public static string TXT_TOOLTIP_COPY_TO_CLIPBOARD {
            get {
                return ResourceManager.GetString("TXT_TOOLTIP_COPY_TO_CLIPBOARD", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Expand ähnelt.
        /// </summary>
        public static string TXT_TOOLTIP_EXPAND {
            get {
                return ResourceManager.GetString("TXT_TOOLTIP_EXPAND", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Timeline ähnelt.
        /// </summary>
        public static string TXT_TREND_GOTO_DATETIME {
            get {
                return ResourceManager.GetString("TXT_TREND_GOTO_DATETIME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The connected device has no lines left for this trend. ähnelt.
        /// </summary>
        public static string TXT_TREND_TAB_NO_LINES_AVAILABLE {
            get {
                return ResourceManager.GetString("TXT_TREND_TAB_NO_LINES_AVAILABLE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No parameter selected. Select the desired parameters in the trend line management. ähnelt.
        /// </summary>
        public static string TXT_TREND_TAB_NO_LINES_SELECTED {
            get {
                return ResourceManager.GetString("TXT_TREND_TAB_NO_LINES_SELECTED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die You can define templates with trendline configurations inside the &apos;trend-files-directory&apos; in the settings menu. Import external trends using the menu Import > Files (End-/Reportfiles, ReportW data).To create external templates use the application for regular trend export and copy out the generated &apos;templatebackup.ini&apos;. Shorten the Export-Ids-Lists with the application ids that should be included in the template. Save the file with a unique name in the &apos;trend-files-directory&apos;. ähnelt.
        /// </summary>
        public static string TXT_TREND_TEMPLATES_INFO {
            get {
                return ResourceManager.GetString("TXT_TREND_TEMPLATES_INFO", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Time diff ähnelt.
        /// </summary>
        public static string TXT_TREND_TIME_DIFF {
            get {
                return ResourceManager.GetString("TXT_TREND_TIME_DIFF", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Earliest selected value is set as comparison time ähnelt.
        /// </summary>
        public static string TXT_TREND_TIME_DIFF_TOOLTIP {
            get {
                return ResourceManager.GetString("TXT_TREND_TIME_DIFF_TOOLTIP", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Trendlines ähnelt.
        /// </summary>
        public static string TXT_TRENDLINE {
            get {
                return ResourceManager.GetString("TXT_TRENDLINE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Component ähnelt.
        /// </summary>
        public static string TXT_TRENDLINE_COMPONENT {
            get {
                return ResourceManager.GetString("TXT_TRENDLINE_COMPONENT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Source ähnelt.
        /// </summary>
        public static string TXT_TRENDLINE_SOURCE {
            get {
                return ResourceManager.GetString("TXT_TRENDLINE_SOURCE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die h ähnelt.
        /// </summary>
        public static string TXT_UNIT_HOUR {
            get {
                return ResourceManager.GetString("TXT_UNIT_HOUR", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die µs ähnelt.
        /// </summary>
        public static string TXT_UNIT_MICROSECOND {
            get {
                return ResourceManager.GetString("TXT_UNIT_MICROSECOND", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die ms ähnelt.
        /// </summary>
        public static string TXT_UNIT_MILLISECOND {
            get {
                return ResourceManager.GetString("TXT_UNIT_MILLISECOND", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die min ähnelt.
        /// </summary>
        public static string TXT_UNIT_MINUTE {
            get {
                return ResourceManager.GetString("TXT_UNIT_MINUTE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die s ähnelt.
        /// </summary>
        public static string TXT_UNIT_SECOND {
            get {
                return ResourceManager.GetString("TXT_UNIT_SECOND", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Unknown ähnelt.
        /// </summary>
        public static string TXT_UNKNOWN {
            get {
                return ResourceManager.GetString("TXT_UNKNOWN", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Unlimited ähnelt.
        /// </summary>
        public static string TXT_UNLIMITED {
            get {
                return ResourceManager.GetString("TXT_UNLIMITED", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Update interval ähnelt.
        /// </summary>
        public static string TXT_UPDATE_INTERVAL {
            get {
                return ResourceManager.GetString("TXT_UPDATE_INTERVAL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Username and password ähnelt.
        /// </summary>
        public static string TXT_USER_AND_PASSWORD {
            get {
                return ResourceManager.GetString("TXT_USER_AND_PASSWORD", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Valid until ähnelt.
        /// </summary>
        public static string TXT_USER_CREDENTIALS_VALID_UNTIL {
            get {
                return ResourceManager.GetString("TXT_USER_CREDENTIALS_VALID_UNTIL", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die User Code ähnelt.
        /// </summary>
        public static string TXT_USERCODE {
            get {
                return ResourceManager.GetString("TXT_USERCODE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die User name ähnelt.
        /// </summary>
        public static string TXT_USERNAME {
            get {
                return ResourceManager.GetString("TXT_USERNAME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die User change ähnelt.
        /// </summary>
        public static string TXT_USR_CHANGE {
            get {
                return ResourceManager.GetString("TXT_USR_CHANGE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die User sign-off ähnelt.
        /// </summary>
        public static string TXT_USR_SIGNOFF {
            get {
                return ResourceManager.GetString("TXT_USR_SIGNOFF", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Value at ähnelt.
        /// </summary>
        public static string TXT_VALUE_AT_0 {
            get {
                return ResourceManager.GetString("TXT_VALUE_AT_0", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Value at ähnelt.
        /// </summary>
        public static string TXT_VALUE_AT_100 {
            get {
                return ResourceManager.GetString("TXT_VALUE_AT_100", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die auto ähnelt.
        /// </summary>
        public static string TXT_VALUE_AUTO {
            get {
                return ResourceManager.GetString("TXT_VALUE_AUTO", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Analog output variables ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_ANALOG_OUTPUT {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_ANALOG_OUTPUT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Counters ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_COUNTERS {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_COUNTERS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Current value variables ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_CURRENT_VALUE {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_CURRENT_VALUE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Digital input variables ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_DIGITAL_INPUT {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_DIGITAL_INPUT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Digital output variables ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_DIGITAL_OUTPUT {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_DIGITAL_OUTPUT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Manual operation variables ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_MANUAL_OPERATION {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_MANUAL_OPERATION", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Operating hours ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_OPERATING_HOURS {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_OPERATING_HOURS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Other variables ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_OTHER {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_OTHER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Parameters ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_PARAMETER {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_PARAMETER", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die State ähnelt.
        /// </summary>
        public static string TXT_VALUE_CATG_STATE {
            get {
                return ResourceManager.GetString("TXT_VALUE_CATG_STATE", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Heating time ähnelt.
        /// </summary>
        public static string TXT_VALUE_HEATING_TIME {
            get {
                return ResourceManager.GetString("TXT_VALUE_HEATING_TIME", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Do not close the window until all values are set. ähnelt.
        /// </summary>
        public static string TXT_VALUE_SET_IN_PROGRESS {
            get {
                return ResourceManager.GetString("TXT_VALUE_SET_IN_PROGRESS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Please set all required values. ähnelt.
        /// </summary>
        public static string TXT_VALUE_SET_NOT_ALL_VALUES_SET {
            get {
                return ResourceManager.GetString("TXT_VALUE_SET_NOT_ALL_VALUES_SET", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Settings successfully saved. ähnelt.
        /// </summary>
        public static string TXT_VALUE_SET_SUCCESS {
            get {
                return ResourceManager.GetString("TXT_VALUE_SET_SUCCESS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die until now ähnelt.
        /// </summary>
        public static string TXT_VALUE_UNTIL_NOW {
            get {
                return ResourceManager.GetString("TXT_VALUE_UNTIL_NOW", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Year ähnelt.
        /// </summary>
        public static string TXT_YEAR {
            get {
                return ResourceManager.GetString("TXT_YEAR", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Years ähnelt.
        /// </summary>
        public static string TXT_YEARS {
            get {
                return ResourceManager.GetString("TXT_YEARS", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Yes ähnelt.
        /// </summary>
        public static string TXT_YES {
            get {
                return ResourceManager.GetString("TXT_YES", resourceCulture);
            }
        }
    }
}
