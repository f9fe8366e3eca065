/*
 * Four result values; ok is 0, so a default value reads ok.
 */
namespace SOLNOTEC.Devices
{
	public enum TailwindResult
	{
		
		ok,
		
		noAnswer,
		
		refused,
		
		failed
	}
}
