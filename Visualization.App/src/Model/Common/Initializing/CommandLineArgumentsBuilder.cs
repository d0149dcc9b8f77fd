/*
 * Accumulates option values one at a time as the parser encounters them, and turns them into an
 * immutable CommandLineArguments in Build. Each setter overwrites its field, so when an option
 * appears twice the last value wins. Every setter returns the builder, so calls can be chained.
 * The port stays as raw text until Build, which makes the result independent of whether --port
 * came before or after --mode.
 */
namespace Visualization.App.Model.Common.Initializing
{
    internal class CommandLineArgumentsBuilder
    {
        private bool _isAutostart;
        
        private long? _connectionEntryId;

        private ConnectionModeEnum _connectionMode;

        private ControllerTypeEnum _controllerType;

        private string _licenseFilePath;

        private string _userName;

        private string _userPassword;

        private int? _userCode;

        /// <summary>
        /// Raw text from --port, interpreted only in Build.
        /// </summary>
        private string _port;

        private string _ipOrHostName;

        private int _autoConnectDevelopmentStubs;

        private bool _isWithoutBranding;

        private string _importFilePath;

        private bool _generateVlcPluginsCache;

        public CommandLineArgumentsBuilder SetIsAutostart(bool value)
        {
            _isAutostart = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetConnectEntryId(long? value)
        {
            _connectionEntryId = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetConnectMode(ConnectionModeEnum value)
        {
            _connectionMode = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetControllerType(ControllerTypeEnum value)
        {
            _controllerType = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginUserCode(int value)
        {
            _userCode = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginUserName(string value)
        {
            _userName = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginUserPassword(string value)
        {
            _userPassword = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetLoginLicenseFilePath(string value)
        {
            _licenseFilePath = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetIpOrHostname(string value)
        {
            _ipOrHostName = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetPort(string value)
        {
            _port = value;
            return this;
        }

        public CommandLineArgumentsBuilder AutoConnectDevelopmentStubs(int value)
        {
            _autoConnectDevelopmentStubs = value;
            return this;
        }

        public CommandLineArgumentsBuilder SetWithoutBranding()
        {
            _isWithoutBranding = true;
            return this;
        }

        public CommandLineArgumentsBuilder SetGenerateVlcPluginsCache()
        {
            _generateVlcPluginsCache = true;
            return this;
        }

        public CommandLineArgumentsBuilder SetImportFilePath(string filePath)
        {
            _importFilePath = filePath;
            return this;
        }

        /// <summary>
        /// Splits the raw port by mode. For Serial the text becomes ComPort unchanged, such as
        /// COM3. For any other mode it must parse as a ushort, such as 8080; otherwise Port stays
        /// null and HasValidConnectionParameters later fails.
        /// </summary>
        public CommandLineArguments Build()
        {
            string comPort = null;

            ushort? port = null;
            if (_connectionMode == ConnectionModeEnum.Serial)
            {
                comPort = _port;
            }
            else
            {
                // Blank text is left as no port, and no parse is attempted.
                if (!string.IsNullOrWhiteSpace(_port))
                {
                    if (ushort.TryParse(_port, out var parsedPort))
                    {
                        port = parsedPort;
                    }
                }
            }

            // GenerateVlcPluginsCache has no constructor parameter, so it is set in the object
            // initializer.
            return new CommandLineArguments(
                _isAutostart,
                _connectionEntryId,
                _connectionMode,
                _controllerType,
                _licenseFilePath,
                _userName,
                _userPassword,
                _userCode,
                comPort,
                _ipOrHostName,
                port,
                _importFilePath,
                _isWithoutBranding)
            {
                GenerateVlcPluginsCache = _generateVlcPluginsCache
            };
        }
    }
}
