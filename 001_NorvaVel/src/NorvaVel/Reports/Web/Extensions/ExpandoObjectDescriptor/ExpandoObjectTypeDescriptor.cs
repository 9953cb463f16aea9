/*
 * Presents a string-keyed dictionary, such as an ExpandoObject, to TypeDescriptor-based consumers
 * as an object whose properties are its keys. The outer descriptor builds one nested property
 * descriptor per key each time properties are requested. It reports the dictionary as the property
 * owner, so reads and writes go to whichever component the caller passes. Event, attribute,
 * converter and editor queries are answered by describing the wrapper itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NorvaVel.Reports.Web.Extensions.ExpandoObjectDescriptor
{
	internal class ExpandoObjectTypeDescriptor : ICustomTypeDescriptor
	{
		/// <summary>
		/// Null when the wrapped object does not implement IDictionary&lt;string, object&gt;.
		/// </summary>
		readonly IDictionary<string, object> instance;

		public ExpandoObjectTypeDescriptor(object instance)
			: base()
		{
			this.instance = instance as IDictionary<string, object>;
		}

		public string GetComponentName()
		{

			// Passing true skips custom type descriptors, so the query uses the wrapper's own
			// reflected metadata instead of calling back into this class.
			return TypeDescriptor.GetComponentName(this, true);
		}

		public EventDescriptor GetDefaultEvent()
		{

			return TypeDescriptor.GetDefaultEvent(this, true);
		}

		public string GetClassName()
		{

			return TypeDescriptor.GetClassName(this, true);
		}

		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{

			return TypeDescriptor.GetEvents(this, attributes, true);
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{

			return TypeDescriptor.GetEvents(this, true);
		}

		public TypeConverter GetConverter()
		{

			return TypeDescriptor.GetConverter(this, true);
		}

		public object GetPropertyOwner(PropertyDescriptor pd)
		{
			return this.instance;
		}

		public AttributeCollection GetAttributes()
		{

			return TypeDescriptor.GetAttributes(this, true);
		}

		public object GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this, editorBaseType, true);
		}

		public PropertyDescriptor GetDefaultProperty()
		{
			return null;
		}

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
		{
			return ((ICustomTypeDescriptor)this).GetProperties(new Attribute[] { });
		}

		/// <summary>
		/// The attribute filter is ignored; keys added to the dictionary later appear on the next
		/// call, because the descriptors are rebuilt each time.
		/// </summary>
		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			PropertyDescriptor[] properties = this.instance.Keys
				.Select(x => new ExpandoObjectPropertyDescriptor(this.instance, x)).ToArray();

			PropertyDescriptorCollection retval = new PropertyDescriptorCollection(properties);
			return retval;
		}

		internal class ExpandoObjectPropertyDescriptor : PropertyDescriptor
		{
			readonly IDictionary<string, object> instance;
			readonly string name;

			public ExpandoObjectPropertyDescriptor(IDictionary<string, object> instance, string name)
				: base(name, null)
			{
				this.instance = instance;
				this.name = name;
			}

			public override Type PropertyType
			{
				get
				{
					// The type comes from the current value, so it can change when the value
					// changes; a null value reports object.
					if (instance[name] != null)
					{
						return instance[name].GetType();
					}
					return (new object()).GetType();
				}
			}
			public override void SetValue(object component, object value)
			{
				// Values are read and written through the component passed in, not the dictionary
				// captured at construction.
				IDictionary<string, object> _instance = component as IDictionary<string, object>;
				_instance[name] = value;
			}

			public override object GetValue(object component)
			{
				IDictionary<string, object> _instance = component as IDictionary<string, object>;
				return _instance[name];
			}

			public override bool IsReadOnly
			{
				get { return false; }
			}

			public override Type ComponentType
			{
				// There is no fixed component type, since the properties come from dictionary
				// keys.
				get { return null; }
			}

			public override bool CanResetValue(object component)
			{
				return false;
			}

			public override void ResetValue(object component)
			{
			}

			public override bool ShouldSerializeValue(object component)
			{
				return false;
			}

			public override string Category
			{
				get { return string.Empty; }
			}

			public override string Description
			{
				get { return string.Empty; }
			}
		}
	}
}
