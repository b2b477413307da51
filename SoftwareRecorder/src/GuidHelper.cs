/*
 * Converts Guids to and from readable names by reflecting over the public fields of a given type,
 * so a Guid matching a field is written as that field's name. Guid.Empty becomes "{Empty}" and any
 * other Guid becomes its braced text.
 */
using System;
using System.Reflection;

namespace SoftwareRecorder
{
	public class GuidHelper
	{
		public static string GetGuidName( Type guidType , Guid value )
		{			
			if( value==Guid.Empty )
				return "{Empty}";

			FieldInfo[] fields=guidType.GetFields();
			foreach( FieldInfo field in fields )
			{
				if( (Guid)field.GetValue(null)==value )
				{
					return field.Name;
				}
			}
			// A Guid that matches no field comes back as "{…}", which GetValueGuidValue's brace
			// check below parses back into the same value.
			return "{"+value.ToString()+"}";
		}

		public static Guid GetGuidValue( Type guidType , string name )
		{
			if( name=="{Empty}" )
				return Guid.Empty;

			if( ( name.StartsWith( "{" ) && name.EndsWith( "}" ) ) )
			{
				return new Guid( name );
			}
			else
			{
				FieldInfo[] fields=guidType.GetFields();
				foreach( FieldInfo field in fields )
				{
					if( field.Name==name )
					{
						return (Guid)field.GetValue(null);
					}
				}
			}
			return Guid.Empty;
		}
	}
}
