// Stand-in for BestHTTP's HTTPMethods enum and OnRequestFinishedDelegate (the BestHTTP library).
namespace BestHTTP {
	public enum HTTPMethods { Get, Head, Post, Put, Delete, Patch, Merge, Options }

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);
}
