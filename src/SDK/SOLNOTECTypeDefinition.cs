using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
	/// <summary>The id a SOLNOTEC type, or a constant of it, travels under.</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Field)]
	public class SOLNOTECApiAttribute : Attribute
	{
		public string Id { get; set; }
	}

	/// <summary>A data type the SDK described to the host itself; it converts by <see cref="SOLNOTECEntityConvert"/>.</summary>
	public class CPLLCSDKEntityTypeInstance : EntityTypeInstance
	{
		public override DriverEntityValue ToValue(object value, EntityTypeLookup lookup) => SOLNOTECEntityConvert.toValue(value, lookup);
	}

	/// <summary>
	/// An enum or class described to the host as a data type: an enum by its values, a class by its members. Each type
	/// is described once per owner, and the types it refers to with it.
	/// </summary>
	public class SOLNOTECTypeDefinition : ICPLLCTypeDefinition
	{
		public string Id { get; private set; }
		public DriverEntityTypeDefinition Definition { get; private set; }

		public static SOLNOTECTypeDefinition FromType(ICPLLCOwner owner, Type type, string id)
		{
			// A nullable type is described as its underlying type and shares its id.
			type = Nullable.GetUnderlyingType(type) ?? type;
			id = id ?? SOLNOTECEntityConvert.typeId(type);
			// The lock is re-entered on the same thread when member types are described
			// recursively.
			lock (owner.TypeDefinitions)
			{
				// An entry of another definition kind under this id gives null.
				if (owner.TypeDefinitions.TryGetValue(id, out ICPLLCTypeDefinition known)) return known as SOLNOTECTypeDefinition;
				var result = new SOLNOTECTypeDefinition { Id = id };
				owner.TypeDefinitions[id] = result;   // first, so a type that refers to itself ends here
				result.Definition = type.IsEnum ? describeEnum(type) : describeObject(owner, type);
				// The type instance goes to the owner's Base when set, otherwise to its Entity.
				// With neither, it is only recorded in TypeDefinitions.
				BaseDriverEntity root = (BaseDriverEntity)owner.Base ?? owner.Entity;
				root?.AddTypeInstance(new CPLLCSDKEntityTypeInstance { Id = id, Definition = result.Definition, CorrespondingType = type });
				return result;
			}
		}

		private static DriverEntityTypeDefinition describeEnum(Type type)
		{
			var values = Enum.GetValues(type).Cast<object>()
				.Select(v => new DriverEntityAvailableValue(SOLNOTECEntityConvert.enumValue(v), new DriverEntityLocalizedString(v.ToString(), null), false)).ToList();
			// An enum travels as a string, its values listed with their names as labels.
			return new DriverEntityTypeDefinition(DriverEntityValueType.String, DriverEntityValueType.Null, null, null, null, values, null);
		}

		private static DriverEntityTypeDefinition describeObject(ICPLLCOwner owner, Type type)
		{
			var properties = new Dictionary<string, DriverEntityTypeDefinition>();
			foreach (KeyValuePair<string, System.Reflection.MemberInfo> member in SOLNOTECEntityConvert.members(type))
			{
				Type memberType = SOLNOTECEntityConvert.memberType(member.Value);
				SOLNOTECEntityConvert.describe(memberType, out DriverEntityValueType valueType, out DriverEntityValueType itemValueType, out string typeRef, out string itemTypeRef);
				// Members with a type ref register that type; list and dictionary members register
				// their item or value type.
				Type referred = typeRef != null ? memberType : itemTypeRef != null ? (SOLNOTECEntityConvert.itemType(memberType) ?? SOLNOTECEntityConvert.keyValueType(memberType)) : null;
				if (referred != null) FromType(owner, referred, null);
				// A member carries only the ref, never a nested definition.
				properties[member.Key] = new DriverEntityTypeDefinition(valueType, itemValueType, typeRef ?? itemTypeRef, null, null, null, null);
			}
			return new DriverEntityTypeDefinition(DriverEntityValueType.Dictionary, DriverEntityValueType.Null, null, null, null, null, properties);
		}
	}
}
