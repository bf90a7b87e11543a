/*
 * Copies registry keys, with or without their subkeys, by walking the source and recreating its
 * values with their original kinds under a destination. Renaming is a full copy followed by
 * deleting the source tree.
 */
using System;
using Microsoft.Win32;

namespace Welronix.Util
{
    public class RegistryUtil
    {
        /// <summary>
        /// Returns true whenever it finishes. Failures surface as exceptions from the copy or the
        /// delete, and a failed copy leaves the source in place.
        /// </summary>
        public static Boolean RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            return true;
        }

        public static Boolean CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            return CopyKey(parentKey, keyNameToCopy, newKeyName, true);
        }

        /// <summary>
        /// The destination is created first, so a missing source leaves an empty new key behind
        /// before RecurseCopyKey reaches the null source.
        /// </summary>
        public static Boolean CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName, bool subtree)
        {
            //Create new key
            RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            RecurseCopyKey(sourceKey, destinationKey, subtree);

            return true;
        }

        public static Boolean CopyKeyLocalMachine(string source, string dest)
        {
            return CopyKeyLocalMachine(source, dest, true);
        }

        /// <summary>
        /// Both paths are relative to HKEY_LOCAL_MACHINE. The source is opened read-only, and the
        /// destination is created with write access.
        /// </summary>
        public static Boolean CopyKeyLocalMachine(string source, string dest, bool subtree)
        {
            RegistryKey sourcekey = Registry.LocalMachine.OpenSubKey(source, RegistryKeyPermissionCheck.ReadSubTree);
            RegistryKey destinationKey = Registry.LocalMachine.CreateSubKey(dest, RegistryKeyPermissionCheck.ReadWriteSubTree);

            RecurseCopyKey(sourcekey, destinationKey, subtree);

            return true;
        }

        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey, bool subtree)
        {
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object objValue = sourceKey.GetValue(valueName);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            // With subtree false, only the top key's own values are copied and nested keys are
            // ignored.
            if (subtree)
            {
                //Copy all the subkeys
                foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
                {
                    RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                    RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                    RecurseCopyKey(sourceSubKey, destSubKey, subtree);
                }
            }
        }
    }}
