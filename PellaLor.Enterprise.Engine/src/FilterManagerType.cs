namespace PellaLor.Enterprise
{
	/// <summary>
	/// Specifies the directional purpose of the filter
	/// </summary>
	public enum FilterManagerType: byte{
		SPAMfilterManager = 0,
		SMTPfilterManager = 1
	}

}
