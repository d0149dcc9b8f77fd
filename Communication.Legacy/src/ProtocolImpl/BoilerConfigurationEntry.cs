/*
 * Represents one boiler configuration value as a group, code and options triple with value
 * equality, so entries can be compared, hashed and printed.
 */
using System;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct BoilerConfigurationEntry
    {
        // < group of the configuration value
        public byte Group;

        // < code of the configuration value
        public UInt32 Code;

        // < option of the configuration value
        public UInt32 Options;

        public override bool Equals(object obj)
        {
            // Any object that is not a boxed BoilerConfigurationEntry, null included, compares
            // unequal.
            if (!(obj is BoilerConfigurationEntry))
            {
                return false;
            }

            var other = (BoilerConfigurationEntry)obj;
            return
               this.Code == other.Code &&
                this.Options == other.Options &&
                this.Group == other.Group;
        }

        public override int GetHashCode()
        {
            // Hashes exactly the three fields Equals compares, so equal entries always share a
            // hash code, as dictionaries and sets need.
            return HashCode.Combine(this.Group, this.Code, this.Options);
        }

        public static bool operator ==(BoilerConfigurationEntry left, BoilerConfigurationEntry right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(BoilerConfigurationEntry left, BoilerConfigurationEntry right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Code and Options print as eight hex digits: Group 2 with Code 26 and Options 0 gives
            // "Group 2: Code=0x0000001A, Options=0x00000000".
            return $"{nameof(Group)} {Group}: {nameof(Code)}=0x{Code:X8}, {nameof(Options)}=0x{Options:X8}";
        }
    }
}
