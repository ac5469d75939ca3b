// Replacement for the maker's T.Library (not served): only the members the simulator calls.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace T.Library
{
    /// <summary>
    /// The outcome of an operation: valid, or invalid with the reason.
    /// </summary>
    public class TValidationResult
    {
        public static TValidationResult ValidResult => new TValidationResult(true, "");

        public bool IsValid { get; }
        public string Error { get; }

        public TValidationResult(bool isValid, string error)
        {
            IsValid = isValid;
            Error = error;
        }
    }

    /// <summary>
    /// Culture-invariant conversions that never throw: null, DBNull and text that does not parse
    /// give "", false, 0 or the type's default.
    /// </summary>
    public static class TConvert
    {
        public static T To<T>(object value)
        {
            try
            {
                if (value == null || value is DBNull)
                    return default;
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return default;
            }
        }

        public static string ToString(object value) => To<string>(value) ?? "";

        public static bool ToBool(object value) => To<bool>(value);

        public static double ToDouble(object value) => To<double>(value);
    }

    public static class TException
    {
        /// <summary>
        /// Writes the exception's type, message and stack to standard error.
        /// </summary>
        public static void Log(Exception exception)
        {
            Console.Error.WriteLine($"{exception.GetType().FullName}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
        }
    }

    public static class ProductInfo
    {
        public static string ProductName => Assembly.GetEntryAssembly()?.GetName().Name ?? "MQTTspBSimulator";

        public static string FullVersionOutput => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
    }

    public static class ProductPaths
    {
        /// <summary>
        /// The product's settings folder under the machine's common application data, ending with a
        /// directory separator.
        /// </summary>
        public static string ToolsSettings { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductInfo.ProductName) + Path.DirectorySeparatorChar;

        public static void PreparePaths(string productName, string version)
        {
            Directory.CreateDirectory(ToolsSettings);
        }
    }
}
