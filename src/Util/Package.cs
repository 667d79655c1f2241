using System.Runtime.InteropServices;

namespace DeskPals.App.Util;

/// <summary>Whether this copy runs as the Store (MSIX) package.</summary>
public static class Package
{
    /// <summary>The Store package's family name; its hook command names it.</summary>
    public const string FamilyName = "MelveMex.DeskPals_zqbrqmvk6j438";

    private const int AppModelErrorNoPackage = 15700;
    private static readonly Lazy<bool> Packaged = new(HasPackage);

    /// <summary>Set by the self-test to try the other build's texts; null means the truth.</summary>
    internal static bool? Pretend { get; set; }

    public static bool IsStore => Pretend ?? Packaged.Value;

    private static bool HasPackage()
    {
        try
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (Exception)
        {
            // Windows before 8, or no kernel32 at all: never a package.
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);
}
