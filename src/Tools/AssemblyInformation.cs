using System.Reflection;

namespace FenbeLio.Tools
{
    internal static class AssemblyInformation
    {
        #region Public Methods
        /// <summary>
        /// Название программы
        /// </summary>
        public static string GetProductName()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            return entryAssembly.GetName().Name;
        }
        /// <summary>
        /// Версия программы
        /// </summary>
        public static string GetVersion()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            // The version is printed in its full four-part form, major.minor.build.revision, as
            // Version.ToString with no argument does; the call database stores this text.
            return entryAssembly.GetName().Version.ToString();
        }
        /// <summary>
        /// Название разработчика
        /// </summary>
        public static string GetCompanyName()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            // GetCustomAttribute returns the single attribute of that type on the assembly, and
            // the cast narrows it from Attribute.
            AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)AssemblyCompanyAttribute.GetCustomAttribute(entryAssembly, typeof(AssemblyCompanyAttribute));
            return attribute.Company;
        }
        /// <summary>
        /// Авторские права
        /// </summary>
        public static string GetCopyright()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            AssemblyCopyrightAttribute attribute = (AssemblyCopyrightAttribute)AssemblyCopyrightAttribute.GetCustomAttribute(entryAssembly, typeof(AssemblyCopyrightAttribute));
            return attribute.Copyright;
        }
        /// <summary>
        /// Расположение программы
        /// </summary>
        public static string GetLocation()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            return entryAssembly.Location;
        }
        #endregion
    }
}
