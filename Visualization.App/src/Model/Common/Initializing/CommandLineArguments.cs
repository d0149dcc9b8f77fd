/*
 * Holds the parsed command-line options as read-only values and decides whether they describe a
 * complete direct connection. HasValidConnectionParameters first checks that the controller type
 * and connection mode fit together and that the matching credentials are present. It then checks
 * the endpoint the mode needs: a COM port for serial, or a host and numeric port for the network
 * modes. Instances come from CommandLineArgumentsBuilder, which fills either ComPort or Port
 * depending on the mode. GenerateVlcPluginsCache is set through its init accessor rather than the
 * constructor.
 */
namespace Visualization.App.Model.Common.Initializing
{
    internal class CommandLineArguments
    {
        public bool IsWithoutBranding
        {
            get;
        }

        public bool IsAutostart
        {
            get;
        }

        public long? ConnectionEntryId
        {
            get;
        }

        public ConnectionModeEnum ConnectionMode
        {
            get;
        }

        public ControllerTypeEnum ControllerType
        {
            get;
        }

        public string LoginLicenseFilePath
        {
            get;
        }

        public int? LoginUserCode
        {
            get;
        }

        public string LoginUserName
        {
            get;
        }

        public string LoginUserPassword
        {
            get;
        }

        /// <summary>
        /// Filled only when the mode is Serial, in which case Port is null.
        /// </summary>
        public string ComPort
        {
            get;
        }

        public string IpOrHostName
        {
            get;
        }

        /// <summary>
        /// Null when the mode is Serial, when no port was given, or when the text was not a whole
        /// number from 0 to 65535.
        /// </summary>
        public ushort? Port
        {
            get;
        }

        public string ImportFilePath
        {
            get;
        }

        public bool GenerateVlcPluginsCache
        {
            get;
            init;
        }

        public CommandLineArguments(
            bool isAutostart,
            long? connectionEntryId,
            ConnectionModeEnum connectionMode, 
            ControllerTypeEnum controllerType, 
            string loginLicenseFilePath, 
            string loginUserName, 
            string loginUserPassword, 
            int? loginUserCode, 
            string comPort, 
            string ipOrHostName, 
            ushort? port, 
            string importFilePath, 
            bool isWithoutBranding)
        {
            IsAutostart = isAutostart;
            ConnectionEntryId = connectionEntryId;
            ConnectionMode = connectionMode;
            ControllerType = controllerType;
            LoginLicenseFilePath = loginLicenseFilePath;
            LoginUserCode = loginUserCode;
            LoginUserName = loginUserName;
            LoginUserPassword = loginUserPassword;
            ComPort = comPort;
            IpOrHostName = ipOrHostName;
            Port = port;
            ImportFilePath = importFilePath;
            IsWithoutBranding = isWithoutBranding;
        }

        /// <summary>
        /// Example: --mode serial --type ltc32000 --port COM3 --code 1234 passes both checks. Entry
        /// ID, autostart and import path play no part here.
        /// </summary>
        public bool HasValidConnectionParameters()
        {
            if (ConnectionMode == ConnectionModeEnum.Unknown)
            {
                return false;
            }

            switch (ControllerType)
            {
                // Ltc3200 accepts serial or serial over the network, and needs a user code.
                case ControllerTypeEnum.Ltc3200:
                {
                    if (ConnectionMode is not (ConnectionModeEnum.Serial or ConnectionModeEnum.SerialOverEthernet))
                    {
                        return false;
                    }

                    if (LoginUserCode is null)
                    {
                        return false;
                    }
                }
                break;
                // Sps4000 is accepted only over serial-network, and also needs a user code.
                case ControllerTypeEnum.Sps4000:
                {
                    if (ConnectionMode is not ConnectionModeEnum.SerialOverEthernet)
                    {
                        return false;
                    }

                    if (LoginUserCode is null)
                    {
                        return false;
                    }
                }
                break;
                case ControllerTypeEnum.Ltc5000:
                {
                    if (ConnectionMode is not ConnectionModeEnum.Rest)
                    {
                        return false;
                    }

                    // Ltc5000 needs either a license path, or a non-blank user name together with
                    // a password; having both is also accepted.
                    var hasLicense = !string.IsNullOrWhiteSpace(LoginLicenseFilePath);
                    var hasUserCredentials = !string.IsNullOrWhiteSpace(LoginUserName) && !string.IsNullOrWhiteSpace(LoginUserPassword);
                    if (!hasLicense && !hasUserCredentials)
                    {
                        return false;
                    }
                }
                break;
                // Any other controller type, including one never set, is rejected.
                default:
                    return false;
            }

            // Once the mode fits the controller type, this step checks the endpoint that the mode
            // needs.
            switch (ConnectionMode)
            {
                case ConnectionModeEnum.Serial:
                {
                    if (string.IsNullOrWhiteSpace(ComPort))
                    {
                        return false;
                    }
                }
                break;
                case ConnectionModeEnum.Rest:
                case ConnectionModeEnum.SerialOverEthernet:
                {
                    if (string.IsNullOrWhiteSpace(IpOrHostName))
                    {
                        return false;
                    }

                    if (!Port.HasValue)
                    {
                        return false;
                    }
                }
                break;
                default:
                {
                    return false;
                }
            }

            return true;
        }

        public static CommandLineArgumentsBuilder Builder() => new CommandLineArgumentsBuilder();
    }
}
