namespace GALVETIX.Audio.Filters
{
	/// <summary>
	/// Range filter.
	/// </summary>
	public class AudioFilterRange : AudioFilterRangeBeQuad
	{
	}
}
