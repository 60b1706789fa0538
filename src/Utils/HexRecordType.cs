namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	/// <summary>
	/// Intel HEX record types; the value is the type byte of the record.
	/// </summary>
	public enum HexRecordType
	{
		DataRecord = 0,
		EndOfFileRecord = 1,
		ExtendedSegmentAddressRecord = 2,
		StartSegmentAddressRecord = 3,
		ExtendedLinearAddressRecord = 4,
		StartLinearAddressRecord = 5
	}
}
