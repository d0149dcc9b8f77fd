/*
 * Reads the process arguments into a CommandLineArguments object and prints the help table.
 * ParseArguments attaches to the parent console so messages reach the launching terminal. It then
 * walks the array, pairing each option with the values that follow it; GetArgumentValues advances
 * the shared index past those values. Each pair goes to ParseArgument, which records it on a
 * CommandLineArgumentsBuilder, and Build runs at the end. Any exception aborts parsing, is logged
 * with credential values masked, and yields null. The console is detached again in finally blocks,
 * and PrintCliHelp attaches only when asked so it can run inside ParseArguments without attaching
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Visualization.App.Model.Common.Initializing
{
    internal static class CommandLine
    {
        /// <summary>
        /// Passed to AttachConsole, where the Win32 value -1 means attaching to the console of the
        /// parent process.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        private const string CLI_ARG_HELP_SHORT = "?";
        private const string CLI_ARG_HELP_LONG = "--help";

        private const string CLI_ARG_AUTOSTART_SHORT = "-a";
        public const string CLI_ARG_AUTOSTART_LONG = "--autostart";

        private const string CLI_ARG_ENTRY_ID_SHORT = "-e";
        private const string CLI_ARG_ENTRY_ID_LONG = "--entry-id";

        private const string CLI_ARG_CONNECTION_MODE_SHORT = "-m";
        private const string CLI_ARG_CONNECTION_MODE_LONG = "--mode";
        private const string CLI_ARG_CONNECTION_MODE_REST = "rest";
        private const string CLI_ARG_CONNECTION_MODE_SERIAL = "serial";
        private const string CLI_ARG_CONNECTION_MODE_SERIAL_NETWORK = "serial-network";

        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_SHORT = "-t";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_LONG = "--type";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_LTC_5000 = "ltc5000";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_SPS_4000 = "sps4000";
        private const string CLI_ARG_CONNECTION_CONTROLLER_TYPE_LTC_3200 = "ltc32000";

        private const string CLI_ARG_IP_HOSTNAME_SHORT = "-h";
        private const string CLI_ARG_IP_HOSTNAME_LONG = "--host";

        private const string CLI_ARG_PORT_SHORT = "-p";
        private const string CLI_ARG_PORT_LONG = "--port";

        private const string CLI_ARG_AUTH_USER_CODE_SHORT = "-c";
        private const string CLI_ARG_AUTH_USER_CODE_LONG = "--code";

        private const string CLI_ARG_AUTH_USER_PASSWORD_SHORT = "-u";
        private const string CLI_ARG_AUTH_USER_PASSWORD_LONG = "--user";

        private const string CLI_ARG_AUTH_LICENSE_SHORT = "-l";
        private const string CLI_ARG_AUTH_LICENSE_LONG = "--license";

        private const string CLI_ARG_FILE_SHORT = "-f";
        private const string CLI_ARG_FILE_LONG = "--file";

        private const string CLI_ARG_DEV_STUB_SHORT = "-d";
        private const string CLI_ARG_DEV_STUB_LONG = "--dev-stub";

        private const string CLI_ARG_WITHOUT_BRANDING = "--no-branding";

        private const string CLI_ARG_GEN_VLC_PLUGINS_CACHE = "--reset-vlc-plugins-cache";

        /// <summary>
        /// Win32 call that returns false when the parent has no console or this process already has
        /// one; callers use that result to decide whether to free the console later.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        /// <summary>
        /// Feeds the help table only. ParseArgument does its own matching against the constants, so
        /// an entry here is parsed only if ParseArgument also has a case for it. An empty short
        /// form is allowed and is printed as padding.
        /// </summary>
        private static IReadOnlyList<ArgumentInfo> GetSupportedArguments()
        {
            return new List<ArgumentInfo>
            {
                new(CLI_ARG_HELP_SHORT, CLI_ARG_HELP_LONG, "", "List all supported arguments and how they can be used."),

                new(CLI_ARG_AUTOSTART_SHORT, CLI_ARG_AUTOSTART_LONG, "", "Try to establish all connections that are configured as autostart entries in the settings."),

                new(CLI_ARG_ENTRY_ID_SHORT, CLI_ARG_ENTRY_ID_LONG, "--entry-id '<id>'", "Try to establish a connection from the connection entry (local database) with the given ID."),

                new(CLI_ARG_CONNECTION_MODE_SHORT, CLI_ARG_CONNECTION_MODE_LONG, "--mode '<rest|serial|serial-network>'", "Specifies the mode and communication protocol to use."),

                new(CLI_ARG_CONNECTION_CONTROLLER_TYPE_SHORT, CLI_ARG_CONNECTION_CONTROLLER_TYPE_LONG, "--type '<ltc32000|sps4000|ltc5000>'", "Specifies which controller type to connect. This is used for verification of the connection arguments and to configure the parser for legacy protocols."),

                new(CLI_ARG_IP_HOSTNAME_SHORT, CLI_ARG_IP_HOSTNAME_LONG, "--host '<IP|Hostname>'", "Specifies the IP or hostname to connect to."),

                new(CLI_ARG_PORT_SHORT, CLI_ARG_PORT_LONG, "--port '<port>'", "Specifies the network or COM port to use."),

                new(CLI_ARG_AUTH_USER_CODE_SHORT, CLI_ARG_AUTH_USER_CODE_LONG, "--code '<code>'", "User code to use for authentication."),

                new(CLI_ARG_AUTH_USER_PASSWORD_SHORT, CLI_ARG_AUTH_USER_PASSWORD_LONG, "--user '<username>' '<password>'", "Username and password combination to use for authentication."),

                new(CLI_ARG_AUTH_LICENSE_SHORT, CLI_ARG_AUTH_LICENSE_LONG, "--license '<path>'", "Specifies the license file path to use for authentication."),

                new(CLI_ARG_FILE_SHORT, CLI_ARG_FILE_LONG, "--file '<filepath>'", "Open the provided file."),

                new("", CLI_ARG_GEN_VLC_PLUGINS_CACHE, "", "Generates the VLC plugin cache file by scanning the plugins directory. The application will exit afterwards.")
            };
        }

        /// <summary>
        /// Checks the raw arguments without attaching a console; a null array or null entries count
        /// as no help request. Entries are only trimmed, so a quoted '?' does not match here,
        /// though ParseArgument would accept it after CleanArgument strips the quotes.
        /// </summary>
        public static bool IsHelpRequested(string[] args)
        {
            return args?.Any(x => x?.Trim() is CLI_ARG_HELP_SHORT or CLI_ARG_HELP_LONG) ?? false;
        }

        public static CommandLineArguments ParseArguments(string[] args)
        {
            bool consoleAttached = false;
            try
            {
                // Null rather than an empty result tells the caller nothing was passed, and the
                // console is not attached in this case.
                if (args is null || args.Length == 0)
                {
                    return null;
                }

                var parsedArgumentsBuilder = new CommandLineArgumentsBuilder();

                // Attached before the loop so that help output and unknown-option warnings written
                // by ParseArgument appear in the launching terminal.
                consoleAttached = AttachConsole(ATTACH_PARENT_PROCESS);

                for (var i = 0; i < args.Length; i++)
                {
                    var argument = CleanArgument(args[i]);
                    // Collects the values after argument i and moves i onto the last value
                    // consumed, so the loop's increment lands on the next option. Example: for
                    // --user bob secret -m rest, i starts at 0, the values are bob and secret, i
                    // becomes 2, and the next pass reads -m.
                    var valuesOfCurrentArg = GetArgumentValues(args, ref i);

                    ParseArgument(argument, valuesOfCurrentArg, parsedArgumentsBuilder);
                }

                // Build runs only after every argument has been seen, which lets --port appear
                // before --mode.
                return parsedArgumentsBuilder.Build();
            }
            catch (Exception e)
            {
                // Rebuilds the argument list for the log. Each option is printed as given. Every
                // value after -u/--user or -c/--code is replaced by *** until the next token that
                // starts with '-'.
                var msgBuilder = new StringBuilder();
                msgBuilder.Append("Failed to parse command line parameters.");

                if (args is not null)
                {
                    msgBuilder.AppendLine(" Arguments: ");
                    var redactValues = false;
                    for (var i = 0; i < args.Length; i++)
                    {
                        var cleanedArg = CleanArgument(args[i]);
                        if (cleanedArg is not null && cleanedArg.StartsWith('-'))
                        {
                            // The flag is recomputed at every option, so only values directly
                            // after a credential option are masked.
                            redactValues = cleanedArg is CLI_ARG_AUTH_USER_PASSWORD_SHORT or CLI_ARG_AUTH_USER_PASSWORD_LONG
                                or CLI_ARG_AUTH_USER_CODE_SHORT or CLI_ARG_AUTH_USER_CODE_LONG;
                            msgBuilder.AppendLine($"[{i}] {args[i]}");
                        }
                        else
                        {
                            msgBuilder.AppendLine(redactValues ? $"[{i}] ***" : $"[{i}] {args[i]}");
                        }
                    }
                }

                Logging.Logger.Default().Error(msgBuilder.ToString(), e);

                // Written to the console after logging so the user in the terminal sees the
                // failure; the method then falls through to return null.
                Console.WriteLine("Failed to parse command line arguments. Use ? or --help to get a list of supported arguments.");
            }
            finally
            {
                // Detaches only when AttachConsole succeeded, so a console this process never
                // attached to is not freed here.
                if (consoleAttached)
                {
                    // A failure to detach is logged and swallowed, so the parsed result or null is
                    // still returned.
                    try
                    {
                        FreeConsole();
                    }
                    catch (Exception e)
                    {
                        Logging.Logger.Default().Error($"Failed to detach from console", e);
                    }
                }
            }

            return null;
        }

        private static void ParseArgument(string argument, string[] argumentValues, CommandLineArgumentsBuilder parsedArgumentsBuilder)
        {
            // Null or blank tokens, such as an empty quoted string, are skipped without a warning.
            if (string.IsNullOrWhiteSpace(argument))
            {
                return;
            }

            switch (argument)
            {
                case CLI_ARG_HELP_SHORT:
                case CLI_ARG_HELP_LONG:
                    // ParseArguments already holds the console, so no second attach is made;
                    // parsing continues with the next argument after printing.
                    PrintCliHelp(attachConsole: false);
                    return;
                case CLI_ARG_AUTH_LICENSE_SHORT:
                case CLI_ARG_AUTH_LICENSE_LONG:
                    // When a known option lacks its value, or the value is not accepted, the
                    // switch breaks out and the option is ignored without a warning. Any value set
                    // earlier on the builder stays in place.
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        parsedArgumentsBuilder.SetLoginLicenseFilePath(argumentValues[0]);
                        return;
                    }
                    break;
                // Autostart takes no value, but GetArgumentValues has already consumed any
                // non-option tokens after it, so those tokens are discarded.
                case CLI_ARG_AUTOSTART_SHORT:
                case CLI_ARG_AUTOSTART_LONG:
                    parsedArgumentsBuilder.SetIsAutostart(true);
                    return;
                case CLI_ARG_ENTRY_ID_SHORT:
                case CLI_ARG_ENTRY_ID_LONG:
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        // A non-numeric or out-of-range ID is dropped, leaving ConnectionEntryId
                        // null.
                        if (long.TryParse(argumentValues[0], out var entryId))
                        {
                            parsedArgumentsBuilder.SetConnectEntryId(entryId);
                            return;
                        }
                    }
                    break;
                case CLI_ARG_CONNECTION_MODE_LONG:
                case CLI_ARG_CONNECTION_MODE_SHORT:
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        var mode = argumentValues[0];
                        // Comparisons are whole-string and case-insensitive, so REST and rest both
                        // select Rest, while any other name is ignored.
                        if (string.Equals(CLI_ARG_CONNECTION_MODE_REST, mode, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetConnectMode(ConnectionModeEnum.Rest);
                            return;
                        }
                        else if (string.Equals(CLI_ARG_CONNECTION_MODE_SERIAL_NETWORK, mode, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetConnectMode(ConnectionModeEnum.SerialOverEthernet);
                            return;
                        }
                        else if (string.Equals(CLI_ARG_CONNECTION_MODE_SERIAL, mode, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetConnectMode(ConnectionModeEnum.Serial);
                            return;
                        }
                    }
                    break;
                case CLI_ARG_CONNECTION_CONTROLLER_TYPE_LONG:
                case CLI_ARG_CONNECTION_CONTROLLER_TYPE_SHORT:
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        var controllerType = argumentValues[0];
                        if (string.Equals(CLI_ARG_CONNECTION_CONTROLLER_TYPE_LTC_5000, controllerType, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetControllerType(ControllerTypeEnum.Ltc5000);
                            return;
                        }
                        else if (string.Equals(CLI_ARG_CONNECTION_CONTROLLER_TYPE_SPS_4000, controllerType, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetControllerType(ControllerTypeEnum.Sps4000);
                            return;
                        }
                        else if (string.Equals(CLI_ARG_CONNECTION_CONTROLLER_TYPE_LTC_3200, controllerType, StringComparison.OrdinalIgnoreCase))
                        {
                            parsedArgumentsBuilder.SetControllerType(ControllerTypeEnum.Ltc3200);
                            return;
                        }
                    }
                    break;
                case CLI_ARG_IP_HOSTNAME_LONG:
                case CLI_ARG_IP_HOSTNAME_SHORT:
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        parsedArgumentsBuilder.SetIpOrHostname(argumentValues[0]);
                        return;
                    }
                    break;
                case CLI_ARG_PORT_LONG:
                case CLI_ARG_PORT_SHORT:
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        // Stored as raw text. Build later decides, from the connection mode,
                        // whether it is a COM port name or a numeric port.
                        parsedArgumentsBuilder.SetPort(argumentValues[0]);
                        return;
                    }
                    break;
                case CLI_ARG_AUTH_USER_CODE_LONG:
                case CLI_ARG_AUTH_USER_CODE_SHORT:
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        // The code must parse as an int; a value like 12a4, or one above
                        // 2147483647, is ignored.
                        if (int.TryParse(argumentValues[0], out var result))
                        {
                            parsedArgumentsBuilder.SetLoginUserCode(result);
                            return;
                        }
                    }
                    break;
                case CLI_ARG_AUTH_USER_PASSWORD_LONG:
                case CLI_ARG_AUTH_USER_PASSWORD_SHORT:
                    // Needs two values, the user name followed by the password; with only one
                    // value nothing is set.
                    if (argumentValues is not null && argumentValues.Length > 1)
                    {
                        var username = argumentValues[0];
                        var password = argumentValues[1];

                        parsedArgumentsBuilder.SetLoginUserName(username);
                        parsedArgumentsBuilder.SetLoginUserPassword(password);
                        return;
                    }
                    break;
                case CLI_ARG_FILE_LONG:
                case CLI_ARG_FILE_SHORT:
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        var importFilepath = argumentValues[0];
                        parsedArgumentsBuilder.SetImportFilePath(importFilepath);
                        return;
                    }
                    break;
                case CLI_ARG_DEV_STUB_SHORT:
                case CLI_ARG_DEV_STUB_LONG:
                    // Defaults to one stub when no value is given or the value is not an integer;
                    // -d 3 requests three.
                    var nConnectedDevelopmentStubs = 1;
                    if (argumentValues is not null && argumentValues.Length > 0)
                    {
                        if (!int.TryParse(argumentValues[0], out nConnectedDevelopmentStubs))
                        {
                            nConnectedDevelopmentStubs = 1;
                        }
                    }
                    parsedArgumentsBuilder.AutoConnectDevelopmentStubs(nConnectedDevelopmentStubs);
                    return;
                case CLI_ARG_GEN_VLC_PLUGINS_CACHE:
                    parsedArgumentsBuilder.SetGenerateVlcPluginsCache();
                    return;
                case CLI_ARG_WITHOUT_BRANDING:
                    parsedArgumentsBuilder.SetWithoutBranding();
                    return;
                default:
                    // Unknown options are reported on the console and in the log but do not abort
                    // parsing; the values that followed them were already consumed and are
                    // dropped.
                    string msg = $"Unknown command line parameter '{argument}'.\r\n" +
                                 $"Use {CLI_ARG_HELP_SHORT} or {CLI_ARG_HELP_LONG} to get a list of supported arguments.";

                    Console.WriteLine(msg);
                    Logging.Logger.Default().Warn(msg);
                    break;
            }
        }

        /// <summary>
        /// Removes one pair of matching surrounding quotes, then leading and trailing space
        /// characters. Example: a token ' rest ' in single quotes becomes rest. A single-character
        /// token such as a lone quote is left as is, and tabs are not trimmed.
        /// </summary>
        private static string CleanArgument(string arg)
        {
            if (arg is null)
            {
                return null;
            }

            if (arg.Length > 1)
            {
                if ((arg.StartsWith('"') && arg.EndsWith('"')) ||
                    (arg.StartsWith('\'') && arg.EndsWith('\'')))
                {
                    arg = arg.Remove(arg.Length - 1, 1);
                    arg = arg.Remove(0, 1);
                }
            }

            arg = arg.TrimStart(' ');
            arg = arg.TrimEnd(' ');

            return arg;
        }

        private static string[] GetArgumentValues(string[] args, ref int i)
        {
            // Returns no values when i is already the last index, for example i = 2 in a
            // three-element array.
            if (args is null || i + 1 > args.Length - 1)
            {
                return null;
            }

            var foundValue = false;
            var values = new List<string>();

            for (var j = i + 1; j < args.Length; j++)
            {
                var rawArg = args[j];

                // Quoting is checked on the raw token, so a quoted value that starts with '-',
                // such as '-5', is kept as a value instead of ending the list.
                var isQuoted = rawArg?.Length > 1 &&
                               ((rawArg.StartsWith('"') && rawArg.EndsWith('"')) ||
                                (rawArg.StartsWith('\'') && rawArg.EndsWith('\'')));

                var arg = CleanArgument(args[j]);
                if (arg is not null)
                {
                    // The first unquoted token beginning with '-' is taken as the next option and
                    // ends the value list.
                    if (!isQuoted && arg.StartsWith('-'))
                    {
                        break;
                    }

                    values.Add(arg);
                    foundValue = true;
                }
            }

            // Returns null, not an empty array, when no value follows, and in that case leaves i
            // unchanged.
            if (foundValue)
            {
                i += values.Count;
                return values.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Standalone callers get their own attach and detach; ParseArgument passes false because
        /// ParseArguments has already attached.
        /// </summary>
        public static void PrintCliHelp(bool attachConsole = true)
        {
            bool consoleAttached = false;
            if (attachConsole)
            {
                consoleAttached = AttachConsole(ATTACH_PARENT_PROCESS);
            }

            try
            {
                PrintHelp();
            }
            finally
            {
                if (consoleAttached)
                {
                    FreeConsole();
                }
            }
        }

        private static void PrintHelp()
        {
            // ToString(3) gives major.minor.build; with no entry assembly or version the line
            // reads just "Version ".
            var version = "Version " + System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);

            var msgBuilder = new StringBuilder();

            msgBuilder.AppendLine();
            msgBuilder.AppendLine();
            msgBuilder.AppendLine("Alribex Visualization - " + version);
            msgBuilder.AppendLine();

            msgBuilder.AppendLine("If connections parameters are specified, the following parameters need to be set:");
            msgBuilder.AppendLine("1. -m or --mode");
            msgBuilder.AppendLine("2. -t or --type");
            msgBuilder.AppendLine("3. -c or --code (SPS4000 or LTC3200 controllers).");
            msgBuilder.AppendLine("   -u or --user (not supported at the moment).");
            msgBuilder.AppendLine("   -l or --license (LTC5000 controllers).");
            msgBuilder.AppendLine();

            msgBuilder.AppendLine("Usage Examples:");
            msgBuilder.AppendLine("--mode serial --type ltc32000 --port <port> --code <code>");
            msgBuilder.AppendLine("--mode serial-network --port <port> --host <ip-address|hostname> --type sps4000 --code <code>");
            msgBuilder.AppendLine("--mode rest --port <port> --host <ip-address|hostname> --type ltc5000 --user <username> <password>");
            msgBuilder.AppendLine();
            msgBuilder.AppendLine();

            var arguments = GetSupportedArguments();

            // Column widths come from the longest entry in each column. With the current list the
            // short column is 2 wide and the long column 25, set by --reset-vlc-plugins-cache. Max
            // would throw on an empty list.
            var shortArgMaxLen = arguments.Select(x => x.ShortArg.Length).Max();
            var longArgMaxLen = arguments.Select(x => x.LongArg.Length).Max();
            var usageMaxLen = arguments.Select(x => x.Usage.Length).Max();

            msgBuilder.AppendLine("The following command line parameters are supported:");
            msgBuilder.AppendLine();

            msgBuilder.Append("Argument");
            // Pads the header so Usage lines up with the rows. A row puts short + 4 + long + 4
            // characters before Usage, and 8 + (short + long - 8 + 8) equals that. With widths 2
            // and 25 the offset is 27, giving 35 columns.
            if ((shortArgMaxLen + longArgMaxLen - "Argument".Length + 8) is var argsDescriptionOffset and > 0)
            {
                msgBuilder.Append(' ', argsDescriptionOffset);
            }

            msgBuilder.Append("Usage");
            // Same idea for the usage column: 5 + (max - 5 + 4) equals a row's usage width plus
            // its 4 separating spaces.
            if ((usageMaxLen - "Usage".Length + 4) is var usageDescriptionOffset and > 0)
            {
                msgBuilder.Append(' ', usageDescriptionOffset);
            }

            msgBuilder.AppendLine("Description");
            // The header is written on its own; the builder is then cleared and reused for each
            // row.
            Console.WriteLine(msgBuilder.ToString());

            foreach (var supportedArg in arguments)
            {
                msgBuilder.Clear();

                msgBuilder.Append(supportedArg.ShortArg);
                // Each field is padded to its column width and followed by 4 spaces, so entries
                // with an empty short form still align.
                if (supportedArg.ShortArg.Length < shortArgMaxLen)
                {
                    msgBuilder.Append(' ', shortArgMaxLen - supportedArg.ShortArg.Length);
                }

                msgBuilder.Append(' ', 4);
                msgBuilder.Append(supportedArg.LongArg);
                if (supportedArg.LongArg.Length < longArgMaxLen)
                {
                    msgBuilder.Append(' ', longArgMaxLen - supportedArg.LongArg.Length);
                }

                msgBuilder.Append(' ', 4);
                msgBuilder.Append(supportedArg.Usage);
                if (supportedArg.Usage.Length < usageMaxLen)
                {
                    msgBuilder.Append(' ', usageMaxLen - supportedArg.Usage.Length);
                }

                msgBuilder.Append(' ', 4);
                msgBuilder.Append(supportedArg.Purpose);

                Console.WriteLine(msgBuilder.ToString());
            }
        }

        /// <summary>
        /// Row data for the help table; every field must be non-null because PrintHelp reads Length
        /// on each one.
        /// </summary>
        private readonly struct ArgumentInfo
        {
            public readonly string ShortArg;
            public readonly string LongArg;
            public readonly string Usage;
            public readonly string Purpose;

            public ArgumentInfo(string shortArg, string longArg, string usage, string purpose)
            {
                ShortArg = shortArg;
                LongArg = longArg;
                Usage = usage;
                Purpose = purpose;
            }
        }
    }
}
