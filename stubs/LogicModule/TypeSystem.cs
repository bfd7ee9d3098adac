// Stand-in for the logic engine's SDK: value objects, port types and the TypeService that makes them.
using System;
using System.Collections.Generic;
using LogicModule.ObjectModel.TypeSystem.Internal;
using LogicModule.ObjectModel.TypeSystem.Registration;

namespace LogicModule.ObjectModel.TypeSystem.Internal
{
    public class BoolPortType
    {
    }
}

namespace LogicModule.ObjectModel.TypeSystem.Registration
{
    public class IntPortTypeDefinition
    {
        public string Name { get; set; }
        public string BaseType { get; set; }
    }
}

namespace LogicModule.ObjectModel.TypeSystem
{
    public class ValueObject<T>
    {
        private T value;

        public ValueObject()
        {
        }

        protected ValueObject(BoolPortType portType)
        {
        }

        public string Name { get; set; }

        public bool HasValue { get; private set; }

        /// <summary>
        /// Raised on every set of Value, also when the value stays the same.
        /// </summary>
        public event EventHandler ValueSet;

        public T Value
        {
            get { return value; }
            set
            {
                Check(value);
                this.value = value;
                HasValue = true;
                ValueSet?.Invoke(this, EventArgs.Empty);
            }
        }

        protected virtual void Check(T value)
        {
        }
    }

    public class RangeValueObject<T> : ValueObject<T> where T : struct, IComparable<T>
    {
        public T? MinValue { get; set; }
        public T? MaxValue { get; set; }

        protected override void Check(T value)
        {
            if ((MinValue.HasValue && value.CompareTo(MinValue.Value) < 0) || (MaxValue.HasValue && value.CompareTo(MaxValue.Value) > 0))
            {
                throw new ArgumentOutOfRangeException(Name, value, $"{Name} takes {MinValue} to {MaxValue}");
            }
        }
    }

    public class IntValueObject : RangeValueObject<int>
    {
    }

    public class DoubleValueObject : RangeValueObject<double>
    {
    }

    public class ByteValueObject : ValueObject<byte>
    {
    }

    public class BoolValueObject : ValueObject<bool>
    {
    }

    public class StringValueObject : ValueObject<string>
    {
    }

    public class EnumValueObject : ValueObject<string>
    {
        private readonly string[] entries;

        public EnumValueObject(string[] entries)
        {
            this.entries = entries;
        }

        protected override void Check(string value)
        {
            if (Array.IndexOf(entries, value) < 0)
            {
                throw new ArgumentOutOfRangeException(Name, value, $"{Name} takes one of: {string.Join(", ", entries)}");
            }
        }
    }

    public interface ITypeService
    {
        IntValueObject CreateInt(string typeName, string name, int? defaultValue = null, int? minValue = null, int? maxValue = null);
        StringValueObject CreateString(string typeName, string name, string defaultValue = null);
        ByteValueObject CreateByte(string typeName, string name, byte? defaultValue = null);
        BoolValueObject CreateBool(string typeName, string name, bool? defaultValue = null);
        DoubleValueObject CreateDouble(string typeName, string name, double? defaultValue = null);
        EnumValueObject CreateEnum(string typeName, string name, string[] entries);
        object CreateValueObject(string typeName, string name, object defaultValue);
        void RegisterType(IntPortTypeDefinition definition);
    }

    public class TypeService : ITypeService
    {
        private readonly Dictionary<string, IntPortTypeDefinition> types = new Dictionary<string, IntPortTypeDefinition>();

        private static TObject Create<TObject, T>(TObject valueObject, string name, object defaultValue) where TObject : ValueObject<T>
        {
            valueObject.Name = name;
            if (defaultValue != null)
            {
                valueObject.Value = (T)defaultValue;
            }
            return valueObject;
        }

        public IntValueObject CreateInt(string typeName, string name, int? defaultValue = null, int? minValue = null, int? maxValue = null)
        {
            return Create<IntValueObject, int>(new IntValueObject { MinValue = minValue, MaxValue = maxValue }, name, defaultValue);
        }

        public StringValueObject CreateString(string typeName, string name, string defaultValue = null)
        {
            return Create<StringValueObject, string>(new StringValueObject(), name, defaultValue);
        }

        public ByteValueObject CreateByte(string typeName, string name, byte? defaultValue = null)
        {
            return Create<ByteValueObject, byte>(new ByteValueObject(), name, defaultValue);
        }

        public BoolValueObject CreateBool(string typeName, string name, bool? defaultValue = null)
        {
            return Create<BoolValueObject, bool>(new BoolValueObject(), name, defaultValue);
        }

        public DoubleValueObject CreateDouble(string typeName, string name, double? defaultValue = null)
        {
            return Create<DoubleValueObject, double>(new DoubleValueObject(), name, defaultValue);
        }

        public EnumValueObject CreateEnum(string typeName, string name, string[] entries)
        {
            return Create<EnumValueObject, string>(new EnumValueObject(entries), name, null);
        }

        public void RegisterType(IntPortTypeDefinition definition)
        {
            types[definition.Name] = definition;
        }

        /// <summary>
        /// Makes a value object of a registered port type; every registered type is an int port type.
        /// </summary>
        public object CreateValueObject(string typeName, string name, object defaultValue)
        {
            if (!types.ContainsKey(typeName))
            {
                throw new ArgumentException("Unknown port type: " + typeName, nameof(typeName));
            }
            return Create<IntValueObject, int>(new IntValueObject(), name, defaultValue);
        }
    }
}
