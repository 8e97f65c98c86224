/*
 * Reads the PagingFiles list from the Memory Management registry key. It reports whether any entry
 * has both its second and third fields equal to "0", together with the sum of every entry's third
 * field divided by 1024.
 */
using Microsoft.Win32;
using AlveRex.Core;

namespace AlveRex.Optimization.Boost;

public static class PagefileProbe
{
    public static (bool Unmanaged, double SizeMb) Read()
    {
        try
        {
            using var memory = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            if (memory?.GetValue("PagingFiles") is not string[] files || files.Length == 0)
                return (false, 0);
            double size = 0;
            bool unmanaged = false;
            foreach (var item in files)
            {
                var parts = item.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3 && parts[1] == "0" && parts[2] == "0") unmanaged = true;
                // Example: "c:\pagefile.sys 1024 4096" adds 4096, giving 4. A missing or empty
                // list returns (false, 0), and any exception returns (true, 0).
                if (parts.Length >= 3 && double.TryParse(parts[2], out var mb)) size += mb;
            }
            return (unmanaged, size / 1024);
        }
        catch { return (true, 0); }
    }
}
