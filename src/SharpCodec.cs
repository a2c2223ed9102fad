/*
 * Converts nested configuration values to and from a self-delimiting text form, and renders
 * decoded values for display. Encode writes a type tag and '#', then EncodeContent writes the
 * payload: text and numbers as a decimal length, '#', and Base64 of the UTF-8 bytes; booleans as
 * one digit; arrays and dictionaries as a count followed by length-prefixed items encoded
 * recursively through Encode. Decode matches the tag at a shared offset, skips it, and hands off
 * to a Decode...Content method. That method moves the same offset past what it read, so nested
 * calls resume where the previous one stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RenlaRel
{
	// The configuration data <-> string
	class SharpCodec
	{
		/// <summary>
		/// Decode matches these tags as prefixes of the text at the current offset, so the order it
		/// tests them in matters.
		/// </summary>
		public const string TYPE_NUMBER = "number";
		public const string TYPE_STRING = "string";
		public const string TYPE_BOOLEAN = "bool";
		public const string TYPE_ARRAY = "array";
		public const string TYPE_OBJECT = "obj";
		public const string TYPE_DATE = "date";
		public const string TYPE_DATE2A = "date2a";
		public const string TYPE_NULL = "null";
		/// <summary>
		/// Same text as TYPE_NULL, so anything written with it decodes as null.
		/// </summary>
		public const string TYPE_UNDEFINED = "null";


		/// <summary>
		/// Consumes the longest run of digits, '+' and '-' and leaves offset just past it;
		/// int.Parse throws on an empty run, on one like "1-2", or on overflow.
		/// </summary>
		static int readNumber( string text, ref int offset )
		{
			int i = offset;
			while( i < text.Length && ( char.IsDigit( text[i] ) || text[i] == '+' || text[i] == '-' )) i++;
			int result = int.Parse( text.Substring( offset, i - offset ) );
			offset = i;
			return result;
		}

		/// <summary>
		/// Example: "hi" has UTF-8 bytes 0x68 0x69 and Base64 "aGk=", giving "4#aGk=". The length
		/// counts Base64 characters, and DecodeStringContent slices exactly that many.
		/// </summary>
		static public string EncodeContent( string text )
		{
			byte[] bytes = Encoding.UTF8.GetBytes( text );
			string b64 = Convert.ToBase64String( bytes );
			return b64.Length.ToString() + "#" + b64;
		}

		/// <summary>
		/// Numbers reuse the string framing, so 42 becomes "2#NDI=". An int passed from Encode
		/// binds to this overload, since int to long is the better conversion.
		/// </summary>
		static public string EncodeContent( long number )
		{
			string numberText = number.ToString();
			return EncodeContent( numberText );
		}

		/// <summary>
		/// Invariant culture keeps the separator '.', which DecodeNumberContent looks for.
		/// </summary>
		static public string EncodeContent( double number )
		{
			string numberText = number.ToString( CultureInfo.InvariantCulture );
			return EncodeContent( numberText );
		}

		/// <summary>
		/// No length prefix: DecodeBooleanContent reads exactly one character.
		/// </summary>
		static public string EncodeContent( bool b )
		{
			return b ? "1" : "0";
		}

		/// <summary>
		/// The length prefix covers the Base64 millisecond text plus the zone suffix. The suffix is
		/// the same constant for every date, and DecodeDate2AContent splits it off from the end.
		/// </summary>
		static public string EncodeContent( DateTime date )
		{
			long millis = JSCD.DateTimeToMillis( date );
			string numberText = millis.ToString();
			byte[] numberTextBytes = Encoding.UTF8.GetBytes( numberText );
			string encodedNumberText = Convert.ToBase64String( numberTextBytes );
			string tz = "+25200";

			return (encodedNumberText.Length + tz.Length).ToString() + "#" + encodedNumberText + tz;
		}

		/// <summary>
		/// Example: an array holding only true gives "1#6#bool#1", and an empty array gives "0#".
		/// </summary>
		static public string EncodeContent( object[] arr )
		{
			string ret = arr.Length.ToString() + "#";
			string itemContent;
			for( int i = 0; i < arr.Length; i++ )
			{
				itemContent = Encode( arr[i] );
				ret += itemContent.Length.ToString() + "#" + itemContent;
			}
			return ret;
		}

		/// <summary>
		/// Each key is written in string framing with no type tag, followed by the value's encoded
		/// length, '#', and its tagged encoding, in Keys order.
		/// </summary>
		static public string EncodeContent( Dictionary<string, object> obj )
		{
			string ret = obj.Keys.Count.ToString() + "#";
			string itemContent, itemKey;
			foreach( string key in obj.Keys )
			{
				itemKey = EncodeContent( key );
				itemContent = Encode( obj[key] );
				ret += itemKey + itemContent.Length.ToString() + "#" + itemContent;
			}
			return ret;
		}

		/// <summary>
		/// A null, or a value of any type not tested here (a float, a List&lt;object&gt;), becomes
		/// "null#" with no payload and decodes back as null.
		/// </summary>
		static public string Encode( object o )
		{
			string ret = "";

			if( o is int)
			{
				ret += TYPE_NUMBER + "#" + EncodeContent( (int)o );
			}
			else if (o is long)
			{
				ret += TYPE_NUMBER + "#" + EncodeContent( (long)o );
			}
			else if (o is double)
			{
				ret += TYPE_NUMBER + "#" + EncodeContent( (double)o );
			}			
			else if( o is string )
			{
				ret += TYPE_STRING + "#" + EncodeContent( (string)o );
			}
			else if( o is bool )
			{
				ret += TYPE_BOOLEAN + "#" + EncodeContent( (bool)o );
			}
			else if( o is DateTime )
			{
				ret += TYPE_DATE2A + "#" + EncodeContent( (DateTime)o );
			}
			else if( o is object[] )
			{
				ret += TYPE_ARRAY + "#" + EncodeContent( (object[])o );
			}
			else if( o is Dictionary<string, object> )
			{
				ret += TYPE_OBJECT + "#" + EncodeContent( (Dictionary<string, object>)o );
			}
			else if( o == null )
			{
				ret += TYPE_NULL + "#";
			}
			else
			{
				ret += TYPE_NULL + "#";
			}

			return ret;
		}

		static public object Decode( string text )
		{
			int index = 0;
			return Decode( text, ref index );
		}

		/// <summary>
		/// Returns null for null text. When no tag matches, it also returns null and leaves offset
		/// where it was.
		/// </summary>
		static public object Decode( string text, ref int offset )
		{
			if( text == null ) return null;
			else if( string.CompareOrdinal( text, offset, TYPE_NUMBER, 0, TYPE_NUMBER.Length ) == 0 )
			{
				offset += TYPE_NUMBER.Length + 1;
				return DecodeNumberContent( text, ref offset );
			}
			else if( string.CompareOrdinal( text, offset, TYPE_STRING, 0, TYPE_STRING.Length ) == 0 )
			{
				offset += TYPE_STRING.Length + 1;
				return DecodeStringContent( text, ref offset );
			}
			else if( string.CompareOrdinal( text, offset, TYPE_BOOLEAN, 0, TYPE_BOOLEAN.Length ) == 0 )
			{
				offset += TYPE_BOOLEAN.Length + 1;
				return DecodeBooleanContent( text, ref offset );
			}
			else if( string.CompareOrdinal( text, offset, TYPE_DATE + "#", 0, TYPE_DATE.Length + 1 ) == 0 )
			{
				// The match above includes '#' because "date" is also the start of "date2a";
				// without it, date2a values would go to DecodeDateContent.
				offset += TYPE_DATE.Length + 1;
				return DecodeDateContent( text, ref offset );
			}
			else if( string.CompareOrdinal( text, offset, TYPE_DATE2A, 0, TYPE_DATE2A.Length ) == 0 )
			{
				offset += TYPE_DATE2A.Length + 1;
				return DecodeDate2AContent( text, ref offset );
			}
			else if( string.CompareOrdinal( text, offset, TYPE_ARRAY, 0, TYPE_ARRAY.Length ) == 0 )
			{
				offset += TYPE_ARRAY.Length + 1;
				return DecodeArrayContent( text, ref offset );
			}
			else if( string.CompareOrdinal( text, offset, TYPE_OBJECT, 0, TYPE_OBJECT.Length ) == 0 )
			{
				offset += TYPE_OBJECT.Length + 1;
				return DecodeObjectContent( text, ref offset );
			}
			else if( string.CompareOrdinal( text, offset, TYPE_NULL, 0, TYPE_NULL.Length ) == 0 )
			{
				offset += TYPE_NULL.Length + 1;
				return null;
			}

			return null;
		}

		/// <summary>
		/// Numbers travel as string content. Text containing '.' or an exponent 'E' is parsed as
		/// double, anything else as long, narrowed to int when in range. A double whose text has
		/// neither (3.0 prints as "3") therefore comes back as int.
		/// </summary>
		static public object DecodeNumberContent( string text, ref int offset )
		{
			string numberContent = DecodeStringContent( text, ref offset );
			if( numberContent.IndexOfAny( new[] { '.', 'e', 'E' } ) >= 0 )
			{
				return double.Parse( numberContent, CultureInfo.InvariantCulture );
			}
			else
			{
				long number = long.Parse( numberContent );
				if( number >= int.MinValue && number <= int.MaxValue ) return (int)number;
				else return number;
			}
		}

		/// <summary>
		/// Throws if no '#' follows (IndexOf returns -1, which makes the Substring length
		/// negative), if the length is not a number, or if the slice is not valid Base64.
		/// </summary>
		static public string DecodeStringContent( string text, ref int offset )
		{
			string lengthText = text.Substring( offset, text.IndexOf( "#", offset ) - offset );
			offset += lengthText.Length + 1;

			int length = int.Parse( lengthText );
			string base64 = text.Substring( offset, length );
			offset += length;

			byte[] bytes = Convert.FromBase64String( base64 );
			return Encoding.UTF8.GetString( bytes );
		}

		static public DateTime DecodeDateContent( string text, ref int offset )
		{
			// Only an int or long result is used; a double leaves millis at 0, which is still
			// converted.
			object number = DecodeNumberContent( text, ref offset );
			long millis = 0;
			if( number is long )
			{
				millis = (long)number;
			}
			else if( number is int )
			{
				millis = (int)number;
			}
			return JSCD.MillisToDateTime( millis );
		}

		/// <summary>
		/// Scans back from the end over digits and then one '+' or '-'. That trailing run is the
		/// zone suffix written by EncodeContent(DateTime), and only the part before it is
		/// Base64-decoded to milliseconds.
		/// </summary>
		static public DateTime DecodeDate2AContent( string text, ref int offset )
		{
			string lengthText = text.Substring( offset, text.IndexOf( "#", offset ) - offset );
			offset += lengthText.Length + 1;

			int length = int.Parse( lengthText );
			string base64WithTZ = text.Substring( offset, length );
			offset += length;

			// With the "+25200" suffix, i steps back over the five digits and then over '+', so
			// timeZoneText is that suffix and base64 is everything before it.
			int i = length;
			while( i > 0 && char.IsDigit( base64WithTZ[i - 1] ) ) i--;
			if( i > 0 && ( base64WithTZ[i - 1] == '+' || base64WithTZ[i - 1] == '-' ) ) i--;

			string timeZoneText = base64WithTZ.Substring( i );
			int timeZone = int.Parse( timeZoneText );

			string base64 = base64WithTZ.Substring( 0, i );
			byte[] bytes = Convert.FromBase64String( base64 );
			string timesText = Encoding.UTF8.GetString( bytes );
			long millis = long.Parse( timesText );

			return JSCD.MillisToDateTime( millis );
		}

		static public bool DecodeBooleanContent( string text, ref int offset )
		{
			// Anything other than '1' reads as false.
			string booleanText = text.Substring( offset, 1 );
			offset += 1;
			return booleanText == "1";
		}

		/// <summary>
		/// After this step, offset sits on the '#' that follows the count. Each pass skips one
		/// character and then jumps just past the next '#'. That lands after the item's length
		/// prefix whether the skip consumed the '#' or the first digit of the prefix. Decode then
		/// reads the item itself, so the prefix value is never used for slicing.
		/// </summary>
		static public object[] DecodeArrayContent( string text, ref int offset )
		{
			List<object> result = new List<object>();
			string lengthText = text.Substring( offset, text.IndexOf( "#", offset ) - offset );
			offset += lengthText.Length;
			int arrayLength = int.Parse( lengthText );

			while( arrayLength > 0 )
			{
				offset += 1; // The '#'
				lengthText = text.Substring( offset, text.IndexOf( "#", offset ) - offset );
				offset = text.IndexOf( '#', offset ) + 1;
				result.Add( Decode( text, ref offset ) );
				arrayLength--;
			}

			return result.ToArray();
		}

		/// <summary>
		/// A repeated key keeps its last value. The jump at the next '#' skips the value's length
		/// prefix.
		/// </summary>
		static public Dictionary<string, object> DecodeObjectContent( string text, ref int offset )
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			string lengthText = text.Substring( offset, text.IndexOf( "#", offset ) - offset );
			offset += lengthText.Length;
			int objectLength = int.Parse( lengthText );

			offset += 1; // The '#'

			while( objectLength > 0 )
			{
				string key = DecodeStringContent( text, ref offset );
				offset = text.IndexOf( '#', offset ) + 1;
				object value = Decode( text, ref offset );
				result[key] = value;
				objectLength--;
			}

			return result;
		}

		/// <summary>
		/// With length &gt; 0, the buffer is exactly length bytes: at most length - 1 text bytes,
		/// then a NUL. For example, "hello" with length 4 gives 'h','e','l',0. Truncation counts
		/// bytes, so it can split a multi-byte character. Otherwise the buffer is all of the UTF-8
		/// bytes plus one NUL, and null or empty text gives a single 0 byte.
		/// </summary>
		static public byte[] UTF8StringToCStringBytes( string text, int length = 0 )
		{
			if( string.IsNullOrEmpty( text ) ) text = "";
			byte[] bytes = Encoding.UTF8.GetBytes( text );

			int len = length > 0 ? Math.Min( length - 1, bytes.Length ) : bytes.Length;
			byte[] buffer = length > 0 ? new byte[length] : new byte[len + 1];
			Array.Copy( bytes, buffer, len );
			buffer[len] = 0;
			return buffer;
		}

		/// <summary>
		/// Reads up to the first 0 byte, or the whole array if there is none.
		/// </summary>
		static public string CStringBytesToUTF8String( byte[] cStringBytes )
		{
			int i = 0;
			while( i < cStringBytes.Length && cStringBytes[i] != 0 )
			{
				i++;
			}
			return Encoding.UTF8.GetString( cStringBytes, 0, i );
		}

		/// <summary>
		/// A round-trip check: prints "Fail" when re-encoding the decoded sample does not reproduce
		/// it exactly.
		/// </summary>
		public static void testc()
		{
			Console.WriteLine( "===" );

			TimeZoneInfo localZone = TimeZoneInfo.Local;

			Console.WriteLine( localZone.BaseUtcOffset.TotalSeconds.ToString() );


			string source = "obj#2#16#bGlua2VkRGV2aWNl30#string#20#MDA1NzAzMTUwMDE2Nw==12#c2NoZWR1bGU=109#array#1#98#obj#3#8#dHlwZQ==22#string#12#ZXZlcnlfZGF58#dGltZQ==13#number#4#MA==4#aWQ=22#string#12#WXRBNTM0MQ==";
			int offset = 0;

			Console.WriteLine( "" );

			object result = Decode( source, ref offset );

			string result1 = Encode( result );

			if( result1 != source )
			{
				Console.WriteLine( "Fail" );
			}


			printObject( result );
			Console.WriteLine( "" );
			Console.WriteLine( result1 );

		}

		/// <summary>
		/// Builds JSON-like text: keys are unquoted, strings are quoted with only '"' escaped,
		/// DateTime uses the current culture's ToString, and booleans print as True/False. Children
		/// are formatted at indent + 1, and the closing bracket uses the parent's indent. Empty
		/// containers print as "{}" or "[]".
		/// </summary>
		static public string viewify( object o, int indent = 0 )
		{
			string ret = "";
			string spaceText = string.Concat( Enumerable.Repeat( "  ", indent ) );

			if( o == null )
			{
				ret += "null";
			}
			else if( o is Dictionary<string, object> )
			{
				ret += "{";

				Dictionary<string, object> obj = (Dictionary<string, object>)o;

				if( obj.Keys.Count > 0 )
				{
					ret += "\n";
					string key;
					for( int i = 0; i < obj.Keys.Count; i++ )
					{
						// ElementAt walks the keys from the start on every pass, so this loop is
						// quadratic in the key count.
						key = obj.Keys.ElementAt( i );
						ret += spaceText + "  " + key + ": ";

						ret += viewify( obj[key], indent + 1 );

						if( i < obj.Keys.Count - 1 )
						{
							ret += ",\n";
						}
						else
						{
							ret += "\n";
						}
					}

					ret += spaceText + "}";
				}
				else
				{
					ret += "}";
				}
			}
			else if( o is object[] )
			{
				object[] arr = (object[])o;
				ret += "[";

				if( arr.Length > 0 )
				{
					ret += "\n";
					for( int i = 0; i < arr.Length; i++ )
					{
						ret += spaceText + "  ";
						ret += viewify( arr[i], indent + 1 );

						if( i < arr.Length - 1 )
						{
							ret += ",\n";
						}
						else
						{
							ret += "\n";
						}
					}

					ret += spaceText + "]";
				}
				else
				{
					ret += "]";
				}
			}
			else if(o is string)
			{
				string strVal = (string)o;
				ret += "\"" + strVal.Replace( "\"", "\\\"" ) + "\"";
			}
			else if (o is DateTime)
			{
				ret += "\"" + o.ToString() + "\"";
			}
			else
			{
				ret += o.ToString();
			}

			return ret;
		}


		/// <summary>
		/// Writes the same layout as viewify directly to the console.
		/// </summary>
		static public void printObject( object o, int indent = 0 )
		{
			string spaceText = string.Concat( Enumerable.Repeat( "  ", indent ) );

			if( o == null )
			{
				Console.Write( "null" );
			}
			else if( o is Dictionary<string, object> )
			{
				Console.Write( "{" );

				Dictionary<string, object> obj = (Dictionary<string, object>)o;

				if( obj.Keys.Count > 0 )
				{
					Console.WriteLine();
					string key;
					for( int i = 0; i < obj.Keys.Count; i++)
					{
						key = obj.Keys.ElementAt( i );
						Console.Write( spaceText + "  " + key + ": " );
						printObject( obj[key], indent + 1 );
						if( i < obj.Keys.Count - 1 )
						{
							Console.WriteLine( "," );
						}
						else
						{
							Console.WriteLine();
						}
					}
					Console.Write( spaceText + "}");
				}
				else
				{
					Console.Write( "}" );
				}
			}
			else if( o is object[] )
			{
				object[] arr = (object[])o;
				Console.Write( "[" );

				if( arr.Length > 0 )
				{
					Console.WriteLine();
					for( int i = 0; i < arr.Length; i ++ )
					{
						Console.Write( spaceText + "  " );
						printObject( arr[i], indent + 1 );
						if( i < arr.Length - 1 )
						{
							Console.WriteLine( "," );
						}
						else
						{
							Console.WriteLine();
						}
					}
					Console.Write( spaceText + "]" );
				}
				else
				{
					Console.Write( "]" );
				}
			}
			else if( o is string )
			{
				string strVal = (string)o;
				Console.Write( "\"" + strVal.Replace("\"", "\\\"") + "\"" );
			}
			else if (o is DateTime)
			{
				Console.Write("\"" + o.ToString() + "\"");
			}
			else
			{
				Console.Write( o.ToString() );
			}
		}

	}
}
