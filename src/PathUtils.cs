namespace Intel.DAL.Common.Utils
{
    using System;

    /// <summary>
    /// The company and product under which the root folders lie. Once locked, they can no longer be
    /// changed.
    /// </summary>
    public static class PathUtils
    {
        static string _company;
        static string _product;
        static bool _locked;

        public static void SetCompanyAndProductPaths(string company, string product)
        {
            if (_locked && (company != _company || product != _product))
            {
                throw new InvalidOperationException(string.Format("Root folder settings are locked to {0}\\{1}.", _company, _product));
            }
            _company = company;
            _product = product;
        }

        public static void LockRootFolderSettings()
        {
            _locked = true;
        }
    }
}
