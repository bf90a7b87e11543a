/*
 * Models one managed configuration entry as a key paired with a typed value, and converts it to
 * and from a JSON shape in which the property name carries the value's type, such as valueString
 * or valueBundleArray. ManagedProperty's JObject constructor finds the value property and hands it
 * to PropertyValue.Create, which switches on that name to build one of six subclasses. The two
 * bundle kinds recurse through ManagedPropertyList, so entries can nest to any depth. ToJsonObject
 * reverses this, with each subclass writing its own named property, and RequiresPreprocessing
 * walks the same tree to report whether any string value begins with a given directive prefix.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;


/*
 * See; https://developers.google.com/android/work/play/emm-api/managed-configs for further information
 */
namespace Welronix.Remote.Google.AndroidEMM.ManagedConfigurations
{
    public class ManagedProperty
    {
        public string Key { get; set; } = "";
        public PropertyValue Value { get; set; }

        /// <summary>
        /// Rejects an empty key and a null value, which ToJsonObject would otherwise write out as a
        /// key or dereference when adding the value property.
        /// </summary>
        public ManagedProperty(string key, PropertyValue value)
        {
            if (string.IsNullOrEmpty(key)) { throw new ArgumentException("Key must not be null or empty"); }
            if (value == null) { throw new ArgumentException("Property value must not be null"); }

            this.Key = key;
            this.Value = value;
        }
        /// <summary>
        /// Reads the shape {"key": ..., "valueX": ...}, e.g. {"key":"k","valueInteger":5} gives Key
        /// "k" and an IntegerValue holding 5. Only the first property whose name starts with
        /// "value" is used, in document order, and any later value properties are ignored. A name
        /// such as "valueFoo" passes this search but is then rejected by PropertyValue.Create.
        /// </summary>
        internal ManagedProperty(JObject jobject)
        {
            //FOUND? Key
            if (jobject["key"] is JToken jtoken) { this.Key = (string)jtoken; } else { throw new ArgumentException("ManagedProperty must contain a key"); }

            //FOUND? Value
            JProperty valuePropertyTyping = jobject.Properties().FirstOrDefault(p => p.Name.StartsWith("value"));
            if (valuePropertyTyping == null) { throw new ArgumentException("ManagedProperty does not contain a supported value");}
            this.Value = PropertyValue.Create(valuePropertyTyping);
        }
        /// <summary>
        /// A null Value yields false instead of throwing.
        /// </summary>
        internal bool RequiresPreprocessing(string preprocessorDirective)
        {
            return this.Value?.RequiresPreprocessing(preprocessorDirective) ?? false;
        }
        /// <summary>
        /// Writes the key first and then the typed value property, which is the same shape the
        /// JObject constructor reads.
        /// </summary>
        internal JObject ToJsonObject()
        {
            JObject jo = new JObject { { "key", Key } };
            jo.Add(Value.ToJsonProperty());
            return jo;
        }
    }


    /// <summary>
    /// Holds the concrete value boxed in one object field; each subclass fixes the type it stores
    /// and casts it back in its conversion operator and ToJsonProperty, so the stored object must
    /// match the subclass.
    /// </summary>
    public abstract class PropertyValue
    {
        protected object value;

        public abstract PropertyValueType Type { get; }

        internal abstract JProperty ToJsonProperty();

        protected PropertyValue(object value)
        {
            this.value = value;
        }
        public object Get()
        {
            return value;
        }
        /// <summary>
        /// Chooses the subclass only from the property name, matching it against each subclass's
        /// Name constant; the token is then converted with Newtonsoft's explicit casts or ToObject.
        /// </summary>
        internal static PropertyValue Create(JProperty property)
        {
            PropertyValue pv = null;
            JToken jtoken = property.Value;
            switch (property.Name)
            {
                case StringValue.Name:
                    pv = new StringValue((string)jtoken);
                    break;
                case BoolValue.Name:
                    pv = new BoolValue((bool)jtoken);
                    break;
                case IntegerValue.Name:
                    pv = new IntegerValue((int)jtoken);
                    break;
                case StringArrayValue.Name:
                    pv = new StringArrayValue(jtoken.ToObject<string[]>());
                    break;
                case BundleValue.Name:
                    // A bundle holds a full nested property list, so parsing recurses here.
                    pv = new BundleValue(new ManagedPropertyList((JObject)jtoken));
                    break;
                case BundleArrayValue.Name:
                    // Each array element must be a JSON object; an element of any other type fails
                    // the cast and throws.
                    JArray ja = (JArray)jtoken;
                    List<ManagedPropertyList> proplist = new List<ManagedPropertyList>();
                    foreach(JToken jto in ja) { proplist.Add(new ManagedPropertyList((JObject)jto)); }
                    pv = new BundleArrayValue(proplist.ToArray());
                    break;
                // Any name outside the six constants, including other names that begin with
                // "value", ends here.
                default:
                    throw new ArgumentException(String.Format("Unsupported property type '{0}'", property.Name));
            }
            return pv;
        }
        /// <summary>
        /// Default for types that hold no text, so Bool and Integer values always answer false.
        /// </summary>
        internal virtual bool RequiresPreprocessing(string preprocessorDirective) { return false; }
    }

    public class StringValue : PropertyValue
    {
        internal const string Name = "valueString";

        public StringValue(string value) : base(value) { }
        public static implicit operator string(StringValue value) { return (string)value.Get(); }
        public override PropertyValueType Type { get { return PropertyValueType.String; } }

        internal override JProperty ToJsonProperty()
        {
            return new JProperty(Name, (string)this.Get());
        }
        internal override bool RequiresPreprocessing(string preprocessorDirective)
        {
            return ((string)this.Get()).StartsWith(preprocessorDirective);
        }
    }

    public class BoolValue : PropertyValue
	{
        internal const string Name = "valueBool";

        public BoolValue(bool value) : base(value) { }
        public static implicit operator bool(BoolValue value) { return (bool)value.Get(); }
        public override PropertyValueType Type { get { return PropertyValueType.Bool; } }

        internal override JProperty ToJsonProperty()
        {
            return new JProperty(Name, (bool)this.Get());
        }
    }

	public class IntegerValue : PropertyValue
	{
		internal const string Name = "valueInteger";

		public IntegerValue(int value) : base(value) { }
        public static implicit operator int(IntegerValue value) { return (int)value.Get(); }
        public override PropertyValueType Type { get { return PropertyValueType.Integer; } }

        internal override JProperty ToJsonProperty()
        {
            return new JProperty(Name, (int)this.Get());
        }
    }

	public class StringArrayValue : PropertyValue
	{
		internal const string Name = "valueStringArray";

		public StringArrayValue(string[] value) : base(value) { }
        public static implicit operator string[](StringArrayValue value) { return (string[])value.Get(); }
        public override PropertyValueType Type { get { return PropertyValueType.StringArray; } }

        internal override JProperty ToJsonProperty()
        {
            return new JProperty(Name, (string[])this.Get());
        }
        internal override bool RequiresPreprocessing(string preprocessorDirective)
        {
            // One matching element is enough; null elements count as no match.
            return Array.Exists( (string[])this.Get(), v => (v?.StartsWith(preprocessorDirective) ?? false) );
        }
    }

	public class BundleValue : PropertyValue
    {
        internal const string Name = "valueBundle";

        public BundleValue(ManagedPropertyList value) : base(value) { }
        public static implicit operator ManagedPropertyList(BundleValue value) { return (ManagedPropertyList)value.Get(); }
        public override PropertyValueType Type { get { return PropertyValueType.Bundle; } }

        internal override JProperty ToJsonProperty()
        {
            return new JProperty(Name, ((ManagedPropertyList)this.Get()).ToJsonObject());
        }
        /// <summary>
        /// Delegates to the nested list, so a match at any depth of bundles is found.
        /// </summary>
        internal override bool RequiresPreprocessing(string preprocessorDirective)
        {
            return ((ManagedPropertyList)this.Get()).RequiresPreprocessing(preprocessorDirective);
        }
    }

    public class BundleArrayValue : PropertyValue
    {
        internal const string Name = "valueBundleArray";

        public BundleArrayValue(ManagedPropertyList[] value) : base(value) { }
        public static implicit operator ManagedPropertyList[] (BundleArrayValue value) { return (ManagedPropertyList[])value.Get(); }
        public override PropertyValueType Type { get { return PropertyValueType.BundleArray; } }

        internal override JProperty ToJsonProperty()
        {
            JArray ja = new JArray();
            // Each bundle becomes one JSON object, kept in array order.
            foreach (ManagedPropertyList mpl in (ManagedPropertyList[])this.Get()) { ja.Add(mpl.ToJsonObject()); }
            return new JProperty(Name, ja);
        }
        internal override bool RequiresPreprocessing(string preprocessorDirective)
        {
            // True if any bundle in the array reports a match; an empty array gives false.
            return Array.Exists((ManagedPropertyList[])this.Get(), mpl => mpl.RequiresPreprocessing(preprocessorDirective) );
        }
    }
}
