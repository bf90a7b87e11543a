/*
 * Counts users and their roles for one domain and path, storing the counts under named keys in the
 * key-value store inherited from Statistics. Populate resets the six counters and then walks the
 * given directory nodes. For each user it counts the user, a locked account, and each recognised
 * role. SetDefaultValues sets the same counters to zero without reading any users. Clear resets
 * only the location fields after the base reset.
 */
using System;
using System.Collections.Generic;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.User;
using Welronix.Xml;
using Welronix.Collection;
using Welronix.Util;
using System.Xml;
using System.Runtime.Serialization;

namespace Welronix.Remote.Statistics
{
	[DataContract]
	public class UserViewStatistics : Statistics 
    {
		#region Constructors
		public UserViewStatistics()
			: base()
		{

		}

		public UserViewStatistics(XmlNode node)
			: base()
		{
			if (!XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

        /// <summary>
        /// Sets the six counters to 0, matching the reset at the start of Populate.
        /// </summary>
        public void SetDefaultValues()
        {
            this.UserCount = 0;
            this.UserLockedCount = 0;
            this.UserRoleUserCount = 0;
            this.UserRoleServiceCount = 0;
            this.UserRoleDomainAdminCount = 0;
            this.UserRoleUserManagerCount = 0;
        }
        
        public override object Clone()
		{
			UserViewStatistics stat = new UserViewStatistics();
			this.CloneValues(stat);
			return stat;
		}
		#endregion

		#region Properties
		[DataMember]
		public override string Category
		{
			get
			{
				// This category string differs in form from the lower-case names of the other
				// statistics classes, so any code matching on category must use it exactly.
				return "userViewStatistics";
			}
		}

		[DataMember]
		public long Created
		{
			get
			{
				return GetInt64Value("created", 0);
			}
			set
			{
				SetValue("created", value);
			}
		}
		#endregion
		#region Std Overrides
		public override string ToString()
		{
			return string.Format("{0}-domain:{1}-path:{2}-created:{3}", this.Name, this.Domain, this.Path, this.Created);
		}
		/// <summary>
		/// Domain and Path are set to empty strings after the base reset; the counters are not
		/// reassigned here.
		/// </summary>
		public override void Clear()
		{
			base.Clear();
            Domain = "";
            Path = "";        
        }

		[DataMember]
		public string Domain
		{
			get
			{
				return GetStringValue("dm", null);
			}
			set
			{
				SetValue("dm", value);
			}
		}

		[DataMember]
		public string Path
		{
			get
			{
				return GetStringValue("path", "root");
			}
			set
			{
				SetValue("path", value);
			}
		}

        [DataMember]
        public int UserCount
        {
            get
            {
                return GetInt32Value("UserCount", 0);
            }
            set
            {
                SetValue("UserCount", value);
            }
        }

        [DataMember]
        public int UserLockedCount
        {
            get
            {
                return GetInt32Value("UserLockedCount", 0);
            }
            set
            {
                SetValue("UserLockedCount", value);
            }
        }

        [DataMember]
        public int UserRoleUserCount
        {
            get
            {
                return GetInt32Value("UserRoleUserCount", 0);
            }
            set
            {
                SetValue("UserRoleUserCount", value);
            }
        }

        [DataMember]
        public int UserRoleServiceCount
        {
            get
            {
                return GetInt32Value("UserRoleServiceCount", 0);
            }
            set
            {
                SetValue("UserRoleServiceCount", value);
            }
        }

        [DataMember]
        public int UserRoleDomainAdminCount
        {
            get
            {
                return GetInt32Value("UserRoleDomainAdminCount", 0);
            }
            set
            {
                SetValue("UserRoleDomainAdminCount", value);
            }
        }

        [DataMember]
        public int UserRoleUserManagerCount
        {
            get
            {
                return GetInt32Value("UserRoleUserManagerCount", 0);
            }
            set
            {
                SetValue("UserRoleUserManagerCount", value);
            }
        }


        /// <summary>
        /// Counters are zeroed before the null check, so a null array leaves every count at 0
        /// instead of keeping earlier values.
        /// </summary>
        public void Populate(IDirectoryNode[] users)
        {
            UserCount = 0;
            UserLockedCount = 0;
            UserRoleUserCount = 0;
            UserRoleServiceCount = 0;
            UserRoleDomainAdminCount = 0;
            UserRoleUserManagerCount = 0;

            // Tallies how many users hold each privilege name; the dictionary lives only for this
            // call.
            Dictionary<string, int> priv = new Dictionary<string, int>();
            if (users == null)
            {
                return;
            }

            foreach (IDirectoryNode user in users)
            {
                // Nodes of other entity types are skipped and add nothing to UserCount.
                if (user.EntityType == EntityType.User)
                {
                    Welronix.Remote.User.User u = user as Welronix.Remote.User.User;
                    DateTime d;
                    UserCount++;
                    d = DateTime.Now;
                    // The value assigned to d just before this call is overwritten by the out
                    // parameter, and only the boolean result is used.
                    if (u.IsAccountLocked(out d))
                    {
                        UserLockedCount++;
                    }
                    // Roles are split on commas and compared exactly, case-sensitively and without
                    // trimming. For example, "user,domainadmin" raises the user and domain-admin
                    // counts, while "user, manager" does not count " manager". A repeated role
                    // such as "user,user" is counted twice.
                    foreach (string s in u.RoleStr.Split(','))
                    {
                        if (s.Equals("user"))
                            UserRoleUserCount++;
                        if (s.Equals("service"))
                            UserRoleServiceCount++;
                        if (s.Equals("domainadmin"))
                            UserRoleDomainAdminCount++;
                        if (s.Equals("manager"))
                            UserRoleUserManagerCount++;
                    }


                    // Each privilege name's count rises once per occurrence, e.g. two users
                    // holding "read" give "read" a count of 2.
                    if (u.Privileges != null && u.Privileges.Length > 0)
                    {
                        foreach (string priv1 in u.Privileges)
                        {
                            if (!priv.ContainsKey(priv1))
                            {
                                priv.Add(priv1, 0);
                            }
                            priv[priv1]++;
                        }

                    }


                }
            }
        }
          
        #endregion
    }
}
