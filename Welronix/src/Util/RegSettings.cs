/*
 * Implements the Settings store on the Windows registry under HKEY_LOCAL_MACHINE\SOFTWARE, in the
 * key named by SystemName and optionally an application subkey. Each instance holds a root key and
 * a current key that reads and writes act on. The indexer and App return new instances for a child
 * of the current key or for the root, so navigating never changes an existing instance. All typed
 * getters and setters pass through the static GetValue and SetValue pair. That pair maps SNodeType
 * to registry value kinds, stores bools as "True"/"False" strings, decrypts strings that start
 * with the encryption header and flushes after each write. A separate static helper blocks on a
 * native change notification for a key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Welronix.Collection;
using System.Runtime.InteropServices;

namespace Welronix.Util
{
    public class RegSettings : Settings
    {
        /// <summary>
        /// This is the root of the application; child views created through the indexer keep
        /// pointing at it, and App returns to it.
        /// </summary>
        RegistryKey appKey;
        /// <summary>
        /// Reads, writes and deletes act on this key. In read-only mode it is null when the key
        /// does not exist, and the static GetValue answers a null key with the default value.
        /// </summary>
        RegistryKey currentKey;
        /// <summary>
        /// Chooses between OpenSubKey, which never creates a key, and CreateSubKey throughout, and
        /// sets the permission check used for SOFTWARE.
        /// </summary>
        bool readOnly;

        #region Registry watch helpers!
        // API declarations 
        const int INFINITE = -1;
        /// <summary>
        /// This predefined root handle value is used only in WatchRegistryChanges, after narrowing
        /// to int.
        /// </summary>
        const Int64 HKEY_LOCAL_MACHINE = 0x80000002;
        /// <summary>
        /// This notify filter signals changes to the values of the key.
        /// </summary>
        const Int64 REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        [DllImport("kernel32.dll")]
        static extern IntPtr CreateEvent(IntPtr eventAttributes, Boolean manualReset, Boolean initialState, String name);

        [DllImport("advapi32.dll")]
        static extern IntPtr RegOpenKey(IntPtr key, String subKey, out IntPtr resultSubKey);

        [DllImport("advapi32.dll")]
        static extern Int64 RegNotifyChangeKeyValue(IntPtr key, Boolean watchSubTree, Int32 notifyFilter, IntPtr regEvent, Boolean async);

        [DllImport("kernel32.dll")]
        static extern Int64 WaitForSingleObject(IntPtr handle, Int32 timeOut);

        [DllImport("kernel32.dll")]
        static extern IntPtr CloseHandle(IntPtr handle);

        /// <summary>
        /// Blocks until a value changes under regkey, relative to HKEY_LOCAL_MACHINE, or under any
        /// of its subkeys. It then calls cb once on the calling thread, so continued watching needs
        /// another call.
        /// </summary>
        public static unsafe void WatchRegistryChanges(IKeyChangeCallback cb, String regkey)
        {
            IntPtr regEvent, key;
            regEvent = CreateEvent(IntPtr.Zero, false, false, null);
            // The unchecked narrowing keeps the 0x80000002 bit pattern as a negative int, which
            // IntPtr sign-extends into the predefined root handle.
            RegOpenKey(new IntPtr(unchecked((int)RegSettings.HKEY_LOCAL_MACHINE)), regkey, out key);
            // async true returns at once and signals regEvent on the first change, and
            // watchSubTree true includes every subkey.
            RegNotifyChangeKeyValue(key, true, (int)REG_NOTIFY_CHANGE_LAST_SET, regEvent, true);
            // With the INFINITE timeout, the thread stays blocked until a change occurs.
            WaitForSingleObject(regEvent, -1);
            cb.OnKeyChange(regkey);
        }

        #endregion

        /// <summary>
        /// Returns true only when app has content and that subkey opens under SOFTWARE\SystemName.
        /// An empty app returns false.
        /// </summary>
        public static bool Exists(String app)
        {
            bool ret = false;
            try
            {
                RegistryKey software = Registry.LocalMachine.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadSubTree);
                // If this key is missing, ourkey is null, and a non-empty app then raises
                // NullReferenceException, which the catch passes on.
                RegistryKey ourkey = software.OpenSubKey(SystemName, RegistryKeyPermissionCheck.Default);

                if (StringUtil.HasContent(app))
                {
                    if (ourkey.OpenSubKey(app, RegistryKeyPermissionCheck.Default) != null)
                        ret = true;
                }
            }
            catch (Exception e)
            {
                throw (e);
            }
            return ret;
        }

        /// <summary>
        /// In read-only mode nothing is created, so missing keys leave appKey and currentKey null.
        /// In write mode, both the SystemName key and the application key are created on demand.
        /// </summary>
        public RegSettings(String application, bool readOnly)
        {
            this.readOnly = readOnly;
            try
            {
                lock (this)
                {
                    // CreateSubKey below needs ReadWriteSubTree in write mode.
                    RegistryKey software = Registry.LocalMachine.OpenSubKey("SOFTWARE", readOnly ? RegistryKeyPermissionCheck.ReadSubTree : RegistryKeyPermissionCheck.ReadWriteSubTree);
                    RegistryKey ourkey;
                    if (readOnly)
                        ourkey = software.OpenSubKey(SystemName, RegistryKeyPermissionCheck.Default);
                    else
                        ourkey = software.CreateSubKey(SystemName, RegistryKeyPermissionCheck.Default);

                    // If there is an application, then set the application key.
                    if (StringUtil.HasContent(application))
                    {
                        if (readOnly)
                            appKey = ourkey.OpenSubKey(application, RegistryKeyPermissionCheck.Default);
                        else
                            appKey = ourkey.CreateSubKey(application, RegistryKeyPermissionCheck.Default);
                    }
                    else
                    {
                        
                        // With no application name, the SystemName key itself becomes the root.
                        appKey = ourkey;
                    }

                    currentKey = appKey;
                }
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        /// <summary>
        /// Builds a view of the child sub under current while keeping the same root. A null sub
        /// gives a view of the root itself, not of current.
        /// </summary>
        private RegSettings(RegistryKey app, RegistryKey current, String sub, bool readOnly)
        {
            appKey = app;
            this.readOnly = readOnly;
            try
            {
                lock (this)
                {
                    if (sub != null)
                    {
                        if (readOnly)
                            currentKey = current.OpenSubKey(sub, RegistryKeyPermissionCheck.Default);
                        else
                            currentKey = current.CreateSubKey(sub, RegistryKeyPermissionCheck.Default);
                    }
                    else
                    {
                        currentKey = app;
                    }
                }
            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        public override SettingsType ClassType
        {
            get { return SettingsType.Registry; }
        }

        /// <summary>
        /// Each access opens a new child relative to the current key. In write mode, merely reading
        /// this indexer creates the subkey.
        /// </summary>
        public override Settings this[String subKey]
        {
            get
            {
                return new RegSettings(appKey, currentKey, subKey, readOnly);
            }
        }

        /// <summary>
        /// Probes by opening the subkey; the opened key is not kept.
        /// </summary>
        public override bool HasSubKey(String subKey)
        {
            if (currentKey.OpenSubKey(subKey, RegistryKeyPermissionCheck.Default) == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// RegistryKey.DeleteSubKey refuses a key that still has subkeys, whereas DeleteSubKeyTree
        /// below removes everything under it.
        /// </summary>
        public override void DeleteSubKey(String name)
        {
            currentKey.DeleteSubKey(name);
            currentKey.Flush();
        }

        public override void DeleteSubKeyTree(String name)
        {
            currentKey.DeleteSubKeyTree(name);
            currentKey.Flush();
        }

        public override Settings App
        {
            get
            {
                return new RegSettings(appKey, appKey, null, readOnly);
            }
        }

        /// <summary>
        /// Copies and then deletes, so for a moment both names exist. If the copy throws, the
        /// original stays in place. Unlike the delete methods, this one does not flush.
        /// </summary>
        public override void RenameSubKey(String name, String newname)
        {
            CopyKey(currentKey, name, newname);
            currentKey.DeleteSubKeyTree(name);
        }

        /// <summary>
        /// The destination is created before the source is opened, so a missing source leaves an
        /// empty new key behind when RecurseCopyKey reaches the null source.
        /// </summary>
        private Boolean CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            RecurseCopyKey(sourceKey, destinationKey);

            return true;
        }

        /// <summary>
        /// Copies depth-first: values with their original kind come first, then each subkey is
        /// created and filled recursively.
        /// </summary>
        private void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object objValue = sourceKey.GetValue(valueName);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //Copy all the subkeys
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);

                RecurseCopyKey(sourceSubKey, destSubKey);
            }
        }

        public override string[] GetSubKeys()
        {
            return currentKey.GetSubKeyNames();
        }

        /// <summary>
        /// Lists the current key's values with types inferred from their registry kind. Other
        /// kinds, such as binary or multi-string, are skipped.
        /// </summary>
        public override Pair<String, Pair<SNodeType, Object>>[] GetValues()
        {
            List<Pair<String, Pair<SNodeType, Object>>> values = new List<Pair<string, Pair<SNodeType, object>>>();
            String[] names = currentKey.GetValueNames();

            if (names != null)
            {
                foreach (String name in names)
                {
                    RegistryValueKind kind = currentKey.GetValueKind(name);
                    switch (kind)
                    {
                        case RegistryValueKind.String:
                            String value = (String)currentKey.GetValue(name);
                            // SetValue stores bools as strings, so a string spelling True or False
                            // in any case comes back as BoolValue; e.g. "false" yields the bool
                            // false. Encrypted strings are returned as stored, without the
                            // decryption that GetValue applies.
                            if (value.Equals("True", StringComparison.CurrentCultureIgnoreCase) ||
                                value.Equals("False", StringComparison.CurrentCultureIgnoreCase))
                            {
                                values.Add(new Pair<string, Pair<SNodeType, object>>(
                                    name,
                                    new Pair<SNodeType, object>(
                                        SNodeType.BoolValue,
                                        Boolean.Parse(value))));
                            }
                            else
                            {
                                values.Add(new Pair<string, Pair<SNodeType, object>>(
                                    name,
                                    new Pair<SNodeType, object>(
                                        SNodeType.StrValue,
                                        value)));
                            }
                            break;

                        case RegistryValueKind.QWord:
                            
                            values.Add(new Pair<string, Pair<SNodeType, object>>(
                                name,
                                new Pair<SNodeType, object>(
                                    SNodeType.Int64Value,
                                    currentKey.GetValue(name))));
                            break;

                        case RegistryValueKind.DWord:
                            values.Add(new Pair<string, Pair<SNodeType, object>>(
                                name,
                                new Pair<SNodeType, object>(
                                    SNodeType.IntValue,
                                    currentKey.GetValue(name))));
                            break;
                        default:
                            break;
                    }
                }
            }

            // When there are no values, the method returns null rather than an empty array.
            if (values.Count > 0)
                return values.ToArray();
            else
                return null;
        }

        public override void SetValue(string name, object value, SNodeType nt)
        {
            SetValue(currentKey, name, value, nt);
        }

        /// <summary>
        /// Maps SNodeType to a registry kind and flushes after the write. Non-value types throw
        /// before anything is written.
        /// </summary>
        public static void SetValue(RegistryKey key, string name, object value, SNodeType nt)
        {
            switch (nt)
            {
                //This should use the RegistryValueKind.ExpandString, but ExpandString in the 
                //WM5 doesn't handle strings like WM2003 Pocket PC. Don't know why.
                case SNodeType.StrValue:
                    key.SetValue(name, value, RegistryValueKind.String);
                    break;

                case SNodeType.IntValue:
                    key.SetValue(name, value, RegistryValueKind.DWord);
                    break;

                case SNodeType.Int64Value:
                    key.SetValue(name, value, RegistryValueKind.QWord);
                    break;

                case SNodeType.BoolValue:
                    // Stored as "True" or "False", which GetValue and GetValues parse back into a
                    // bool.
                    key.SetValue(name, value.ToString(), RegistryValueKind.String);
                    break;

                default:
                    throw (new Exception("Node is not a value, name=" + name));
            }
            key.Flush();
        }

        public override Object GetValue(String name, SNodeType nt)
        {
            return GetValue(currentKey, name, nt);
        }

        public static object GetValue(RegistryKey key, String name, SNodeType nt)
        {
            return GetValue(key, name, nt, null);
        }

        /// <summary>
        /// A null key, as in a read-only view of a missing key, or a missing value both return
        /// defaultValue. A value that is present is converted according to nt.
        /// </summary>
        public static object GetValue(RegistryKey key, String name, SNodeType nt, object defaultValue)
        {
            object retVal = null;

            if (key == null)
                return defaultValue;

            Object o = key.GetValue(name);

            if (o != null)
            {
                switch (nt)
                {
                    case SNodeType.StrValue:
                        String str = o as String;
                        // Strings starting with Settings.ENCRYPTION_HEADER go through
                        // Settings.DecryptString before they are returned.
                        if (StringUtil.HasContent(str) && str.StartsWith(Settings.ENCRYPTION_HEADER))
                            retVal = Settings.DecryptString(str);
                        else
                            retVal = str;

                        break;

                    case SNodeType.BoolValue:
                        // Expects a stored string; Boolean.Parse throws for any text other than
                        // True or False, in any case.
                        retVal = Boolean.Parse((string)o);
                        break;

                    case SNodeType.IntValue:
                        // Unboxes directly, so the value must have been stored as a DWORD.
                        retVal = (int)o;
                        break;

                    case SNodeType.Int64Value:
                        // String values are parsed and returned early, so a 64-bit value written
                        // as text still reads as a long. Otherwise the boxed value must be a long.
                        if (o is string)
                        {
                            return Int64.Parse((string)o);
                        }
                        retVal = (long)o;
                        break;

                    default:
                        throw (new Exception("Node is not a value, name=" + name));
                }
            }
            else
            {
                retVal = defaultValue;
            }

            return retVal;
        }

        /// <summary>
        /// Deletes a value from the registry
        /// </summary>
        /// <param name="name"></param>
        public override void DeleteValue(String name)
        {
            currentKey.DeleteValue(name);
            currentKey.Flush();
        }

        public override void SetString(String name, String value)
        {
            SetValue(name, value, SNodeType.StrValue);
        }

        /// <summary>
        /// The default is written back only when it is non-null and setDefaultValue is set. The
        /// returned string is already decrypted.
        /// </summary>
        public override String GetString(string name, string defaultValue, bool setDefaultValue)
        {
            string retval;
            object obj = GetValue(name, SNodeType.StrValue);
            if (obj != null)
            {
                retval = (string)obj;
            }
            else
            {
                retval = defaultValue;
                if (defaultValue != null && setDefaultValue)
                    SetString(name, defaultValue);
            }
            return retval;
        }

        public override void SetInt(string name, int value)
        {
            SetValue(name, value, SNodeType.IntValue);
        }

        public override void SetInt(string name, string value)
        {
            SetInt(name, value, false);
        }

        /// <summary>
        /// A parse failure writes nothing, and its exception is rethrown only when throwException
        /// is true. The parsed number is passed on in its string form with the DWord kind.
        /// </summary>
        public override void SetInt(string name, string value, bool throwException)
        {
            try
            {
                int val = int.Parse(value);
                SetValue(name, val.ToString(), SNodeType.IntValue);
            }
            catch (Exception e)
            {
                if (throwException)
                    throw e;
            }
        }

        public override int GetInt(string name)
        {
            return GetInt(name, 0, false);
        }

        public override int GetInt(string name, int defaultValue)
        {
            return GetInt(name, defaultValue, false);
        }

        /// <summary>
        /// A missing value returns defaultValue. With setDefaultValue, the default is also stored,
        /// so later reads find it.
        /// </summary>
        public override int GetInt(string name, int defaultValue, bool setDefaultValue)
        {
            int retval;
            object obj = GetValue(name, SNodeType.IntValue);
            if (obj != null)
            {
                retval = (int)obj;
            }
            else
            {
                retval = defaultValue;
                if (setDefaultValue)
                    SetInt(name, defaultValue);
            }

            return retval;
        }

        public override void SetInt64(string name, long value)
        {
            SetValue(name, value, SNodeType.Int64Value);
        }

        public override long GetInt64(string name)
        {
            return GetInt64(name, 0, false);
        }

        public override long GetInt64(string name, long defaultValue)
        {
            return GetInt64(name, defaultValue, false);
        }

        /// <summary>
        /// This works like GetInt: a missing value yields the default, which is stored only on
        /// request.
        /// </summary>
        public override long GetInt64(string name, long defaultValue, bool setDefaultValue)
        {
            long retval;
            Object obj = GetValue(name, SNodeType.Int64Value);
            if (obj != null)
            {
                retval = (long)obj;
            }
            else
            {
                retval = defaultValue;
                if (setDefaultValue)
                    SetInt64(name, defaultValue);
            }
            return retval;
        }

        public override void SetBool(string name, bool value)
        {
            SetValue(name, value, SNodeType.BoolValue);
        }

        public override bool GetBool(string name)
        {
            return GetBool(name, false, false);
        }

        public override bool GetBool(string name, bool defaultValue)
        {
            return GetBool(name, defaultValue, false);
        }

        /// <summary>
        /// A stored string other than True or False makes GetValue throw before the default is
        /// considered.
        /// </summary>
        public override bool GetBool(string name, bool defaultValue, bool setDefaultValue)
        {
            bool retval;
            object obj = GetValue(name, SNodeType.BoolValue);
            if (obj != null)
            {
                retval = (bool)obj;
            }
            else
            {
                retval = defaultValue;
                if (setDefaultValue)
                    SetBool(name, defaultValue);
            }
            return retval;
        }
    }
}
