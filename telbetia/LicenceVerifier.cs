/*
 * Checks a licence key against codes derived from this processor's first Ethernet MAC address and
 * a module instance name. VerifyLicence reads the MAC and strips its separators, builds two source
 * strings that differ only in their fixed prefix and suffix, and hashes each one through
 * ComputeLicenceCode. A key that matches either code passes. If the MAC lookup fails, it only logs
 * a warning and carries on with an empty MAC; any later exception logs an error and yields false.
 */
using System;
using System.Text;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;

namespace telbetia
{
    internal static class LicenceVerifier
    {
        // Generate the licence code off the MAC Address of the module

        private static string ComputeLicenceCode(string source)
        {
            int index;

            string code;

            byte[] hash;

            // Convert the string to bytes and then MD5 that
            MD5 md5 = MD5.Create();

            // Convert to ASCII because the MAC isn't Hex, it's just characters that are numbers
            byte[] sourceBytes = Encoding.ASCII.GetBytes(source);

            hash = md5.ComputeHash(sourceBytes);

            // The output uses only these sixteen uppercase letters, which is why VerifyLicence
            // upper-cases the supplied key before comparing.
            char[] alphabet = "ACEGJLNPRTVXBDFH".ToCharArray();

            // Convert a 16-byte array into a 32-character string by taking 4 bits at a time
            //  NOTE: if index is even, read high nibble, else read low nibble
            code = string.Empty;
            for (index = 0; index < 32; index++)
            {
                // index / 2 picks the hash byte. For hash byte 0x3A, index 0 takes the high nibble
                // 3, giving alphabet[3] = 'G', and index 1 takes the low nibble 10, giving
                // alphabet[10] = 'V'.
                code += alphabet[((index & 1) == 0 ? (hash[index / 2] >> 4 & 15) : (hash[index / 2] & 15))];
            }

            return code;
        }

        //***************************************************************************************

        internal static string NormalizeMacAddress(string macAddress)
        {
            // Upper-cases, then drops hyphens and square brackets, so "[aa-bb-cc]" becomes
            // "AABBCC"; colons and dots are kept.
            string normalized = macAddress.ToUpper();
            normalized = normalized.Replace("-", string.Empty);
            normalized = normalized.Replace("[", string.Empty);
            normalized = normalized.Replace("]", string.Empty);
            return normalized;
        }

        //***************************************************************************************

        internal static bool VerifyLicence(string instanceName, string licenceKey)
        {
            string macAddress = string.Empty;

            try
            {
                // Adapter 0's MAC is lower-cased and stripped of '.', '-' and ':' so the same hex
                // digits hash identically whichever separator the platform returns.
                macAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
                macAddress = macAddress.ToLower();
                macAddress = macAddress.Replace(".", string.Empty);
                macAddress = macAddress.Replace("-", string.Empty);
                macAddress = macAddress.Replace(":", string.Empty);
            }
            catch (Exception ex)
            {
                // Lookup failure is not fatal: macAddress stays empty and both codes are still
                // computed, so only a key generated for an empty MAC can then match.
                ErrorLog.Warn("CompProt '{0}': Unable to resolve processor MAC address: {1}", instanceName, ex.Message);
            }

            try
            {
                // The source is the lowercased fixed prefix, then the lowercased trimmed instance
                // name, then the MAC, then the lowercased fixed suffix, joined with no separators.
                // Changing any piece or its casing changes the generated code.
                string companionSource =
                    string.Format("{0}{1}{2}", "CompanionLink".ToLower().Trim() + instanceName.ToLower().Trim(), 
                                               macAddress.ToLower(),
                                               "Apples - Done Differently".ToLower().Trim());

                string companionCode = ComputeLicenceCode(companionSource);


                // Built the same way but with a different fixed prefix and suffix, so a key made
                // under this second scheme, logged as legacy, also passes.
                string legacySource =
                    string.Format("{0}{1}{2}", "MediaRemote".ToLower().Trim() + instanceName.ToLower().Trim(), 
                                                macAddress.ToLower(),
                                                "Apple, Making Life Harder".ToLower().Trim()
                    );

                string legacyCode = ComputeLicenceCode(legacySource);

                // Generated codes are all uppercase, so upper-casing the key makes the match
                // case-insensitive. The first scheme is tried first, which only decides which
                // success message is logged.
                if (companionCode == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("CompProt '{0}': Licence verification successful against processor MAC address", instanceName);
                    return true;
                }
                else if (legacyCode == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("CompProt '{0}': Legacy MR licence verification successful against processor MAC address'", instanceName);
                    return true;
                }

                ErrorLog.Error("CompProt '{0}': Licence verification failed [{1}] against MAC:{2}", instanceName, licenceKey, macAddress);
            }
            catch (Exception ex)
            {
                // Reached, for example, when instanceName or licenceKey is null and ToLower or
                // ToUpper throws. The error is logged and the method falls through to return
                // false.
                ErrorLog.Error("CompProt '{0}': Licence verification failed [{1}] for against MAC:{2}: {3}", instanceName, licenceKey, macAddress, ex.Message);
            }

            return false;
        }
    }
}
