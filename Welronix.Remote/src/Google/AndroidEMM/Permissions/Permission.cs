/*
 * Represents an Android app permission returned by the service: its id, name and description. They
 * are read from JSON after the kind is checked and written back through ToJsonObject or ToJson.
 * The name is normalised on the way in, so serialised output can differ from the input.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Permissions
{
    public class Permission : AndroidEMMKind
    {
        public string PermissionId { get; private set; } = "";
        public string Name { get; private set; } = "";
        public string Description { get; private set; } = "";

        //private constructor used by class itself
        private Permission(string permissionId, string name, string description)
        {
            // Null arguments become empty strings, so the three properties stay non-null.
            this.PermissionId = permissionId ?? "";
            this.Name = name ?? "";
            this.Description = description ?? "";
        }

        public Permission()
        {
        }

        //constructors
        public Permission(string json) : this(JObject.Parse(json))
        { }
        public Permission(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        internal void Parse(JObject jsonObject)
        {
            //get kind
            JToken value = jsonObject["kind"];
            // A missing or different kind throws AndroidEMMException; fields that are present
            // overwrite the empty defaults.
            if (value != null && ((string)value).Equals(this.Kind))
            {
                //get Id
                value = jsonObject["permissionId"];
                if (value != null) this.PermissionId = (string)value;
            
                // capitalise first letter of name
                value = jsonObject["name"];
                if (value != null)
                {
                    string name = (string)value;
                    // A name longer than one character gets its first character upper-cased, so
                    // camera becomes Camera. An empty or one-character name is replaced by Name
                    // not available, and an absent name key keeps the empty default.
                    if (name.Length > 1)
                        Name = name[0].ToString().ToUpper() + name.Substring(1);
                    else
                        Name = "Name not available";
                }
                
                //description
                value = jsonObject["description"];
                if (value != null) this.Description = (string)value;
            }
            else throw new AndroidEMMException("Provided JSON is not a permissions resource");
        }

        /// <summary>
        /// Writes the stored, already normalised values, so a name parsed as camera is written as
        /// Camera.
        /// </summary>
        public JObject ToJsonObject()
        {
            JObject json = new JObject();
            json.Add("kind", Kind);
            json.Add("permissionId", PermissionId);
            json.Add("name", Name);
            json.Add("description", Description);

            return json;
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#permission";

        public override string ToJson()
        {
            return this.ToJsonObject().ToString(Formatting.None);
        }
    }
}
