using System;

// ReSharper disable once CheckNamespace

namespace MiriRio
{
    /// <summary>
    /// Checks a license file that is bound to this application, the current Windows user and the
    /// current machine.
    /// </summary>
    [ClassName(nameof(LicenseHandler))]
    public static class LicenseHandler
    {
        #region LicenseGenerator

        private static LicenseGenerator _licenseGenerator;
        /// <summary>
        /// Created on first use with the running application, user and machine, so a license
        /// produced on another account or PC fails validation.
        /// </summary>
        private static LicenseGenerator LicenseGenerator => _licenseGenerator ?? (_licenseGenerator = new LicenseGenerator(EnvironmentHandler.ApplicationName, Environment.UserName, Environment.MachineName));

        #endregion // LicenseGenerator

        #region LicenseFile

        private static LicenseFile _licenseFile;
        
        /// <summary>
        /// With create set, a missing or failing license file is overwritten by a freshly generated
        /// one for this user and machine; otherwise only the existing file is checked.
        /// </summary>
        public static bool ValidLicense(bool create)
        {
            // if is there create license
            if (EnvironmentHandler.LicensePath.FileExists())
                _licenseFile = new LicenseFile(EnvironmentHandler.LicensePath);
            // if no license file exists, but we want to create one
            else if (create)
            {
                LicenseGenerator.Generate(EnvironmentHandler.LicensePath);
                _licenseFile = new LicenseFile(EnvironmentHandler.LicensePath);
            }

            // test license
            bool valid = ValidContent();

            // return true if valid
            if (valid) return true;

            // return false if not valid and not to be created
            if (!create) return false;

            // create license
            LicenseGenerator.Generate(EnvironmentHandler.LicensePath);
            // Reached only when the existing file failed validation and create is set, so a
            // foreign or tampered license is replaced.
            _licenseFile = new LicenseFile(EnvironmentHandler.LicensePath);

            // test license
            return ValidContent();
        }

        /// <summary>
        /// All three identity fields must match ignoring case, and the stored key must equal the
        /// key regenerated from the file's own fields.
        /// </summary>
        private static bool ValidContent()
        {
            // if license file doesn't exist
            if (_licenseFile == null) return false;

            // if license file product name isn't equal to license generator product name
            if (!_licenseFile.ProductName.Equals(LicenseGenerator.ProductName, StringComparison.InvariantCultureIgnoreCase)) return false;

            // if license file user name isn't equal to license generator user name
            if (!_licenseFile.UserName.Equals(LicenseGenerator.UserName, StringComparison.InvariantCultureIgnoreCase)) return false;

            // if license file user machine name isn't equal to license generator user machine name
            if (!_licenseFile.UserPc.Equals(LicenseGenerator.UserPc, StringComparison.InvariantCultureIgnoreCase)) return false;

            // test license file key
            return _licenseFile.Key == new LicenseGenerator(_licenseFile.ProductName, _licenseFile.UserName, _licenseFile.UserPc).GenerateKey();
        }

        #endregion LicenseFile

        #region Other method

        /// <summary>
        /// Builds a license for any product, user and machine, so a file can be issued for a
        /// different PC than the one running this code.
        /// </summary>
        public static void GenerateLicense(string licensePath, string licenseProductName, string licenseUserName, string licenseUserPc)
        {
            new LicenseGenerator(licenseProductName, licenseUserName, licenseUserPc).Generate(licensePath);
        }

        #endregion // Other methods
    }
}
