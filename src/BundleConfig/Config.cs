/*
 * Maps a parsed server JSON dictionary onto a Config object by reflection. Keys listed in
 * rootFields are copied from the top level as they are. Then the first server_list entry whose
 * type equals select_server is found. Keys listed in detailFields are read from that entry's
 * detail dictionary, converted to each field's type and set. Field names must match the JSON keys
 * exactly, because GetField looks them up by the same strings.
 */
using System;
using System.Reflection;

namespace BundleConfig
{
	public class Config
	{
		public string entry_server_host;
		public int entry_server_port;
		public string game_server_host;
		public int game_server_port;
		public string chat_server_host;
		public int chat_server_port;
		public string patch_url;
		public string market_url;
		public bool has_required_update;
		public bool has_optional_update;
		public bool cafe;
	}

	public static class Resolver
	{
		static readonly string[] rootFields =
		{
			"market_url"
		};

		static readonly string[] detailFields =
		{
			"entry_server_host",
			"entry_server_port",
			"game_server_host",
			"game_server_port",
			"chat_server_host",
			"chat_server_port",
			"patch_url",
			"has_required_update",
			"has_optional_update",
			"cafe"
		};

		public static Config Resolve( System.Collections.Generic.Dictionary<string, object> serverJson )
		{
			var result = new Config();

			var rootJsonDic = serverJson;

			Type type = typeof( Config );
			BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Instance;

			for( int i = 0; i < rootFields.Length; i++ )
			{
				// The indexer throws KeyNotFoundException if the key is absent. The value is set
				// without conversion, so its type must already match the field.
				object value = rootJsonDic[rootFields[i]];
				FieldInfo fi = type.GetField( rootFields[i], bindingFlags );

				fi.SetValue( result, value );
			}

			string serverType = rootJsonDic["select_server"] as string;
			var serverJsonAtSelected = default( System.Collections.Generic.Dictionary<string, object> );
			var serverListAtJson = rootJsonDic["server_list"] as System.Collections.Generic.IList<System.Collections.Generic.Dictionary<string, object>>;

			// The first matching entry wins, and later entries with the same type are ignored.
			foreach( var serverDic in serverListAtJson )
			{
				string curType = serverDic["type"] as string;
				if( curType == serverType )
				{
					serverJsonAtSelected = serverDic;
					break;
				}
			}

			var serverJsonDetail = serverJsonAtSelected["detail"] as System.Collections.Generic.Dictionary<string, object>;

			for( int i = 0; i < detailFields.Length; i++ )
			{
				object rawValue;

				// A detail key that is absent leaves its field at the default: null, 0 or false.
				if( serverJsonDetail.TryGetValue( detailFields[i], out rawValue ) )
				{
					FieldInfo fi = type.GetField( detailFields[i], bindingFlags );
					// ChangeType lets a JSON number parsed as another numeric type, for example a
					// long 7000, still fill an int port field.
					object value = Convert.ChangeType( rawValue, fi.FieldType );

					fi.SetValue( result, value );
				}
			}

			return result;
		}
	}
}
