/*
 * A console menu reads and replaces the DNS servers of the first active network adapter, pings
 * them, and reports traffic totals. Main loops over menu choices. Showing and pinging both read
 * addresses through GetLastTwoDNSAddresses, which picks its adapter with IsActiveAdapter. Changing
 * DNS maps the typed number to an address pair with GetDnsAddresses, then hands that pair and the
 * same adapter's name to ChangeDnsServers. ChangeDnsServers runs two elevated netsh calls, one
 * after the other. The list printed at startup and the switch in GetDnsAddresses must stay
 * numbered alike.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace NeoAuraC
{
    internal class Program
    {
        private static long totalSentBytes;
        private static long totalReceivedBytes;
        private static long sessionSentBytes;
        private static long sessionReceivedBytes;

        private static async Task Main(string[] args)
        {
            Console.Title = "NeoAura";
            Console.ForegroundColor = ConsoleColor.Magenta;
            // SetCursorPosition throws ArgumentOutOfRangeException when column 50 or 46 lies
            // outside the console buffer width.
            Console.SetCursorPosition(50, 0);
            Console.WriteLine("NeoAura");
            Console.ForegroundColor = ConsoleColor.Green;
            Console.SetCursorPosition(46, 1);
            Console.WriteLine("Made by Jordan Sample");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nWelcome to DNS Console Program!\n");
            LoadDnsList();

            // Each handled option returns to this loop, which reprints the menu; only "5" or end
            // of input leaves it.
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nChoose an option:");
                Console.WriteLine("1. Show current DNS");
                Console.WriteLine("2. Change DNS");
                Console.WriteLine("3. Show ping to current DNS");
                Console.WriteLine("4. Show internet usage");
                Console.WriteLine("5. Exit\n");
                Console.WriteLine("Enter Number:");
                // ReadLine returns null at end of input, which exits like 5.
                string choice = Console.ReadLine();

                // Choices match as exact strings, so input such as " 1" or "1." falls to the
                // default branch.
                switch (choice)
                {
                    case "1":
                        ShowCurrentDNS();
                        break;
                    case "2":
                        ChangeDNS();
                        break;
                    case "3":
                        // Awaiting here means the menu is not reprinted until the ping finishes.
                        await PingCurrentDNS();
                        break;
                    case "4":
                        ShowInternetUsage();
                        break;
                    case "5":
                    case null:
                        return;
                    default:
                        Console.WriteLine("Invalid option. Please try again.");
                        break;
                }
            }
        }

        /// <summary>
        /// These numbers are what the user types in ChangeDNS, and each must match a case in
        /// GetDnsAddresses. The list is printed only once, at startup.
        /// </summary>
        private static void LoadDnsList()
        {
            Console.WriteLine("Available DNS options:");
            Console.WriteLine("1. Electro (78.157.42.100, 78.157.42.101)");
            Console.WriteLine("2. Cloudflare DNS (1.1.1.1, 1.0.0.1)");
            Console.WriteLine("3. Shekan (178.22.122.100, 185.51.200.2)");
            Console.WriteLine("4. Google DNS (8.8.8.8, 8.8.4.4)");
            Console.WriteLine("5. Radar (10.202.10.10, 10.202.10.11)");
            Console.WriteLine("6. OpenDNS (208.67.222.222, 208.67.220.220)");
            Console.WriteLine("7. Shatel (85.15.1.14, 85.15.1.15)");
            Console.WriteLine("8. quad9 (9.9.9.9, 149.112.112.112)");
            Console.WriteLine("9. 403 (10.202.10.202, 10.202.10.102)");
            Console.WriteLine("10. Begzar (185.55.226.26, 185.55.225.25)");
            Console.WriteLine("11. Comodo Secure DNS (8.26.56.26, 8.20.247.20)");
            Console.WriteLine("12. Adguard DNS (94.140.14.14, 94.140.15.15)");
        }

        private static void ShowCurrentDNS()
        {
            // This can be a status message rather than addresses, and it is printed the same way.
            string currentDNS = GetLastTwoDNSAddresses();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"\nCurrent DNS addresses:\n{currentDNS}");
        }

        private static void ChangeDNS()
        {
            // Select a DNS from the list
            Console.WriteLine("Select a DNS from the list by number:");
            string dnsChoice = Console.ReadLine();

            // Returns null for anything other than the exact strings "1" to "12".
            string[] dnsAddresses = GetDnsAddresses(dnsChoice);

            if (dnsAddresses != null)
            {
                try
                {
                    // Every array from GetDnsAddresses has exactly two entries: index 0 becomes
                    // the primary server and index 1 the secondary.
                    ChangeDnsServers(GetActiveNetworkInterfaceName(), dnsAddresses[0], dnsAddresses[1]);
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\nDNS servers changed successfully!");
                }
                catch (Exception ex)
                {
                    // This catches netsh failing to start, a declined elevation prompt, and a
                    // nonzero exit. If the first netsh call had already succeeded, the primary
                    // server stays changed.
                    Console.WriteLine("\nDNS servers were not changed: " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("Invalid DNS choice.");
            }
        }

        private static async Task PingCurrentDNS()
        {
            // The addresses come back joined by '\n', which GetCurrentPing splits on.
            string currentDNS = GetLastTwoDNSAddresses();

            // Use a separate thread for ping to avoid freezing the main thread
            string pingResult = await Task.Run(() => GetCurrentPing(currentDNS));
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"\nCurrent DNS Ping: {pingResult}");
        }

        private static void ShowInternetUsage()
        {
            // Sums counters over every interface that is up, including loopback and tunnel
            // adapters that IsActiveAdapter would skip.
            long totalSentBytes = 0;
            long totalReceivedBytes = 0;

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    IPv4InterfaceStatistics statistics = networkInterface.GetIPv4Statistics();
                    totalSentBytes += statistics.BytesSent;
                    totalReceivedBytes += statistics.BytesReceived;
                }
            }

            Console.ForegroundColor = ConsoleColor.Green;
            // Integer division truncates twice. For example, 3,145,727 bytes / 1024 = 3071, and
            // 3071 / 1024 = 2, so it prints 2 MB.
            Console.WriteLine($"\nTotal Sent: {totalSentBytes / 1024 / 1024} MB");
            Console.WriteLine($"Total Received: {totalReceivedBytes / 1024 / 1024} MB");
        }

        /// <summary>
        /// Returns up to two DNS addresses of the first non-loopback, non-tunnel interface that is
        /// up, joined by '\n'. It returns a status message instead when there is no such interface
        /// or it has no DNS servers.
        /// </summary>
        private static string GetLastTwoDNSAddresses()
        {
            // The first matching interface in the order GetAllNetworkInterfaces returns them is
            // used; GetActiveNetworkInterfaceName relies on the same order.
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(IsActiveAdapter);

            if (networkInterface == null)
            {
                return "No active network interface found.";
            }

            var dnsAddresses = networkInterface.GetIPProperties().DnsAddresses
                .Select(dns => dns.ToString())
                .ToList();

            if (dnsAddresses.Count == 0)
            {
                return "No DNS addresses found.";
            }

            // With three addresses, startIndex is 1 and the last two are kept; with one address,
            // startIndex is 0 and only that one is returned. Entries may be IPv4 or IPv6 text.
            int startIndex = Math.Max(0, dnsAddresses.Count - 2);
            return string.Join("\n", dnsAddresses.Skip(startIndex));
        }

        /// <summary>
        /// Maps a menu number to its primary and secondary server addresses, in that order; null
        /// signals an unknown choice to ChangeDNS.
        /// </summary>
        private static string[] GetDnsAddresses(string selectedDns)
        {
            switch (selectedDns)
            {
                case "1":
                    return new[] { "78.157.42.100", "78.157.42.101" };

                case "2":
                    return new[] { "1.1.1.1", "1.0.0.1" };

                case "3":
                    return new[] { "178.22.122.100", "185.51.200.2" };

                case "4":
                    return new[] { "8.8.8.8", "8.8.4.4" };

                case "5":
                    return new[] { "10.202.10.10", "10.202.10.11" };

                case "6":
                    return new[] { "208.67.222.222", "208.67.220.220" };

                case "7":
                    return new[] { "85.15.1.14", "85.15.1.15" };

                case "8":
                    return new[] { "9.9.9.9", "149.112.112.112" };

                case "9":
                    return new[] { "10.202.10.202", "10.202.10.102" };

                case "10":
                    return new[] { "185.55.226.26", "185.55.225.25" };

                case "11":
                    return new[] { "8.26.56.26", "8.20.247.20" };

                case "12":
                    return new[] { "94.140.14.14", "94.140.15.15" };

                default:
                    return null;
            }
        }

        private static string GetCurrentPing(string currentDNS)
        {
            try
            {
                // RemoveEmptyEntries drops blank pieces, so the divisor below counts only real
                // entries.
                string[] dnsAddresses = currentDNS.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                long totalRoundtripTime = 0;

                foreach (string dns in dnsAddresses)
                {
                    PingReply reply;
                    using (Ping pingSender = new Ping())
                    {
                        // Send blocks with its default timeout; this runs on the Task.Run thread,
                        // not on Main's.
                        reply = pingSender.Send(dns);
                    }

                    // The first unsuccessful reply ends the loop, so later addresses are not
                    // pinged.
                    if (reply.Status == IPStatus.Success)
                    {
                        totalRoundtripTime += reply.RoundtripTime;
                    }
                    else
                    {
                        return $"Failed - Status: {reply.Status}";
                    }
                }

                // Averages whole milliseconds with truncation: replies of 15 and 20 give 35 / 2 =
                // 17ms.
                return $"{totalRoundtripTime / dnsAddresses.Length}ms";
            }
            catch (Exception ex)
            {
                // Exceptions from Ping, such as an address that cannot be resolved, come back as
                // text instead of reaching the menu loop.
                return "Error - " + ex.Message;
            }
        }

        // An adapter whose DNS is shown and changed: up, and neither loopback nor a tunnel.
        private static bool IsActiveAdapter(NetworkInterface ni)
        {
            return ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel;
        }

        private static string GetActiveNetworkInterfaceName()
        {
            // Takes the first active adapter, the same one that GetLastTwoDNSAddresses reads.
            List<string> names = NetworkInterface.GetAllNetworkInterfaces()
                .Where(IsActiveAdapter)
                .Select(ni => ni.Name)
                .ToList();

            if (!names.Any())
            {
                // Fallback adapter name, used only when no such interface is up.
                return "Ethernet";
            }

            // The first entry in enumeration order matches the adapter GetLastTwoDNSAddresses
            // reports.
            return names.First();
        }

        /// <summary>
        /// Sets dns1 as the primary server and dns2 as the secondary on the named interface, using
        /// two separate netsh calls. It throws when netsh cannot be started or fails.
        /// </summary>
        private static void ChangeDnsServers(string interfaceName, string dns1, string dns2)
        {
            // Removing double quotes keeps the name from closing the quoted name= argument early;
            // a null name becomes empty.
            string safeName = (interfaceName ?? string.Empty).Replace("\"", string.Empty);
            // "set ... static" replaces the adapter's server list with dns1 alone, so it must run
            // before the "add" call; in reverse order it would erase dns2.
            ExecuteNetshCommand($"interface ip set dns name=\"{safeName}\" static {dns1}");
            ExecuteNetshCommand($"interface ip add dns name=\"{safeName}\" {dns2} index=2");
        }

        private static void ExecuteNetshCommand(string arguments)
        {
            // The "runas" verb only takes effect when UseShellExecute is true; it asks for
            // elevation, which netsh needs to change DNS settings. Declining it makes Process.Start
            // throw. WaitForExit keeps the two netsh calls in order, and a failed call stops the next.
            using (Process process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                Verb = "runas",
                CreateNoWindow = true,
                UseShellExecute = true
            }))
            {
                process.WaitForExit();
                // ExitCode is read only after WaitForExit, once netsh has finished.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"netsh exited with code {process.ExitCode}.");
                }
            }
        }
    }
}
