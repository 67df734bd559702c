/*
 * Bundles one request, its body, page name, optional URL parameters and response string into a
 * single value.
 */
namespace netco {
	/// <summary>
	/// Being a struct, it is copied on assignment, so a field changed in a copy leaves the original
	/// unchanged.
	/// </summary>
	public struct IchReqHandlerArgs {
		public IchRequest ichReq;
		public VariantBody body;
		public string pageName;
		public string optUrlParams;
		public string responseString;
		public string sfunc;
	}
}
