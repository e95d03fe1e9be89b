/// <summary>
/// Groups compile-time constants: login client credentials, a cafe identifier and a language
/// string.
/// </summary>
internal static class GLinkConfig
{
	public const string NaverLoginClientId = "YOUR_NAVER_LOGIN_CLIENT_ID";

	public const string NaverLoginClientSecret = "YOUR_NAVER_LOGIN_CLIENT_SECRET";

	public const int CafeId = 0;

	public const string Language = "";
}
