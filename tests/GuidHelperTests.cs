/*
 * Checks that GuidHelper maps a Guid to the name of the matching public field of a type and back,
 * and that a Guid matching no field round-trips as a braced string.
 */
using System;
using DShowNET;
using SoftwareRecorder;
using Xunit;

namespace RecorderTests
{
	public class GuidHelperTests
	{
		[Fact]
		public void NamesAndValuesGoBothWays()
		{
			// Names are field names of MediaSubType, so a stored name reads back as the same Guid.
			Assert.Equal( "YUY2", GuidHelper.GetGuidName( typeof( MediaSubType ), MediaSubType.YUY2 ) );
			Assert.Equal( MediaSubType.YUY2, GuidHelper.GetGuidValue( typeof( MediaSubType ), "YUY2" ) );

			Assert.Equal( "{Empty}", GuidHelper.GetGuidName( typeof( MediaSubType ), Guid.Empty ) );
			Assert.Equal( Guid.Empty, GuidHelper.GetGuidValue( typeof( MediaSubType ), "{Empty}" ) );

			// A GUID with no name is kept in braces, and read back from them.
			Guid unknown = new Guid( "01234567-89ab-cdef-0123-456789abcdef" );
			string name = GuidHelper.GetGuidName( typeof( MediaSubType ), unknown );
			Assert.Equal( "{01234567-89ab-cdef-0123-456789abcdef}", name );
			Assert.Equal( unknown, GuidHelper.GetGuidValue( typeof( MediaSubType ), name ) );

			// A name that is neither a field nor a braced GUID does not throw; the empty Guid
			// comes back.
			Assert.Equal( Guid.Empty, GuidHelper.GetGuidValue( typeof( MediaSubType ), "NoSuchSubType" ) );
		}
	}
}
