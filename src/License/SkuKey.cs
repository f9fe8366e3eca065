/*
 * A plain struct of six public fields; a default value has null strings and isEntry false.
 */
namespace SOLNOTEC.License
{
	public struct SkuKey
	{
		public string sku;
		public string key;
		public string id;
		public string version;
		public string bundle;
		public bool isEntry;
	}
}
