/*
 * Describes how a user authenticates. CredentialsType tells which of the other properties carry
 * data, and each constructor sets the type together with only its matching fields, leaving the
 * rest null.
 */
using System;
using LiteDB;

namespace Visualization.App.Model.Connections.Dao {
    internal class Credentials {
        public enum Type {
            Unknown,
            UserCode,
            UserPasswordCombination,
            LicenseFile,
            ApplicationLicense
        }

        public Type CredentialsType { get; set; }
        /// <summary>
        /// Nullable, so it stays null unless the user-code constructor ran.
        /// </summary>
        public int? UserCode { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public string LicenseFilePath { get; set; }

        /// <summary>
        /// With error set to true, any direct call from code fails to compile, while
        /// reflection-based deserializers can still invoke it.
        /// </summary>
        [Obsolete("Only for deserialization", true)]
        public Credentials() { }
        
        public Credentials(int userCode) {
            CredentialsType = Type.UserCode;
            UserCode   = userCode;
        }

        public Credentials(string userName, string userPassword) {
            CredentialsType = Type.UserPasswordCombination;
            UserName        = userName;
            UserPassword    = userPassword;
        }

        public Credentials(string licenseFilePath) {
            CredentialsType = Type.LicenseFile;
            LicenseFilePath = licenseFilePath;
        } 
        
        /// <summary>
        /// ApplicationLicense carries no data, so it gets this type-only constructor; passing any
        /// other type throws ArgumentException.
        /// </summary>
        public Credentials(Type type)
        {
            if (type != Type.ApplicationLicense) {
                throw new ArgumentException("This Constructor is only for ApplicationLicense types");
            }

            CredentialsType = Type.ApplicationLicense;
        }
    }
}
