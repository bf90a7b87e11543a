using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Collections;
using System.IO.Compression;
using Welronix.Xml;


namespace Welronix.RSet
{
	// The following conventions are used:
	// RSet - is the root of the object tree
	// Set - is a dictionary that maps a key to an RSetObject
	// Array - is analogous to an list that is capable of storing RSetObjects
	// Integer, Real, String, Bool - are used to represent primitive types.
	// Namespaces - are represented by a Set and can be nested.
	public abstract class RSetObject : IXmlReadWrite, ICloneable
	{
		public abstract string XmlNodeName {get;}
		public abstract XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt);
		public abstract bool XmlRead(XmlNode node);
		public abstract object Clone();
		
		protected internal static bool IsValueType(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				return
					value == String.Name  ||
					value == Integer.Name ||
					value == Real.Name    ||
					value == Bool.Name    ||
					value == Date.Name    ||
					value == Data.Name;
			}

			return false;
		}
		
		protected internal static RSetObject Create(string objectName)
		{
			return Create(objectName, null);
		}

		protected internal static RSetObject Create(string objectName, string untypedValue)
		{
			RSetObject rSetObject = null;
			
			if( !string.IsNullOrEmpty(objectName) )
			{
				switch(objectName)
				{
					case Set.Name:
						rSetObject = new Set();
						break;
				
					case String.Name:
						rSetObject = new String(untypedValue);
						break;	
				
					case Integer.Name:
						rSetObject = new Integer(untypedValue);
						break;	
					
					case Real.Name:
						rSetObject = new Real(untypedValue);
						break;	
					
					case Bool.Name:
						rSetObject = new Bool(untypedValue);
						break;	
					
					case Date.Name:
						rSetObject = new Date(untypedValue);
						break;	

					case Data.Name:
						rSetObject = new Data(untypedValue);
						break;	
					
					case Array.Name:
						rSetObject = new Array();
						break;
				}
			}
			
			return rSetObject;
		}
	
		protected RSetObject() { }
		
		protected internal static class Json
		{
			internal static string Escape(string text)
			{
				// force lazy evaluation, resolves unnecessary processing
				if( text.Length > 0 )
				{
					// The first pass only looks for a character that needs escaping; a new string
					// is built only when one is found.
					char[] charArray = text.ToCharArray();
					int i = 0;
					for(;i<charArray.Length;i++)
					{
						// stop at the first char below a blank space unicode char,
						// or at a " or \ character, as these have to be escaped
						if( charArray[i] < 32 || charArray[i] == '"' || charArray[i] == '\\' )
						{
							break;
						}
					}
										
					if(i < charArray.Length)
					{
						StringBuilder builder = new StringBuilder();
						
						for(int j=0;j<charArray.Length; j++)
						{
							char c = charArray[j];
							
							// if we see a " or \, we escape them with a \ character and append them
							if( c == '"' || c == '\\' )
							{
								builder.Append('\\').Append(c);
							}
							// convert \t, \n, \f, \r etc to their char codes: \u000A
							else if (charArray[j] < 32)
							{
    							builder.AppendFormat("\\u{0:X4}", (int) c);
							}
							else
							{
								builder.Append(c);
							}
						}
						
						text = builder.ToString();
					}
				}
				
				return text;
			}
				
			internal static string ToJsonValue(RSetObject rsetObject)
			{
				string value;
				
				// These types are written without quotes, so their ToString must produce valid
				// JSON literals; for a double this holds only for finite values.
				if( rsetObject is Bool || rsetObject is Integer || rsetObject is Real )
				{
					value = rsetObject.ToString();
				}
				else
				{
					value = "\"" + Escape(rsetObject.ToString()) + "\"";
				}
					
				return value;
			}

			public class Parser
			{
				// Parser has to be instantianted with a non-null string.

				private StringReader reader;
				
				// Used to keep track of tokens we encounter while parsing
				private int lastEncountered;
				/// <summary>
				/// Holds the names of the open nested sets; a null entry marks the unnamed root of
				/// the current top-level object.
				/// </summary>
				private Stack<string> stack = new Stack<string>();
				private string stopParseAfterKeyName;
				private bool stopParsing = false;
				private char[] singleChar = new char[1];
				
				/// <summary>
				/// Key of the top-level array being read; null between arrays, so the next call
				/// reads a new key.
				/// </summary>
				private string arrayKey;
				
				// Certain json chars need to be ignored during parsing, in cases where
				// we dont expect specific data e.g
				// If we're trying to find a '{' json char, and we encounter a space (nothing in the spec at least)
				// that's okay and we just ignore it.
				private char[] ignoreChars = new char[]{' ','\r','\n','\t'};
				private char[] jsonTypes = new char[]{'{','}','[',']',','};
				/// <summary>
				/// Counts the characters consumed, used only in error messages.
				/// </summary>
				private int readPosition = 1;
				
				
				public Parser (string json)
				{
					// Initialize variables
					readPosition = 1;
					
					// Create a string reader out of the json string.
					reader = new StringReader(json);
					
					// Set the parser to skip all characters until a '{' is encountered,
					// as all json strings must start with this character
					if( !FindChar('{') )
					{
						// Any characters before the first '{' that are not whitespace make
						// FindChar fail here.
						throw new InvalidDataException(this.RenderFindCharErrorMessage('{'));
					}

					// Similarily, after a json string is opened with a '{', we expect the first element
					// to be the rvlset, json objects, which is keyed by the string "rvlset"
					string key = NextString();
					if(!key.Equals(RSet.Name))
					{
						throw new InvalidDataException("Expected key name '" + RSet.Name + "', got '" + key + "'");
					}
					
					if(!FindChar(':'))
					{
						throw new InvalidDataException(this.RenderFindCharErrorMessage(':'));
					}
				}
				
				// This method parses out the next rvlset object (the node under the root "rvlset" node)
				// Generally, this method will be called until it returns false, after which the parser can 
				// be discarded and no longer used, as it will have exhausted all the top level objects 
				public bool NextObject(out Set nextSet)
				{
					nextSet = null;
					stopParsing = false;
					stack.Clear();
					
					// Reading of a new top-level array ("key":[) starts only after the previous
					// one has been closed by ']'.
					if(arrayKey == null)
					{
						// Search for a '{' or ',' with white space ignored
						if(!FindChar(new char[]{'{',','}))
							return false;
						
						// We are expecting to know what the quoted string array key is
						string key;
						if( (key = NextString()) == null ) 
							return false;
						
						if(!FindChar(':'))
							throw new InvalidDataException(this.RenderFindCharErrorMessage(':'));
						
						if(!FindChar('['))
							throw new InvalidDataException(this.RenderFindCharErrorMessage('['));
						
						arrayKey = key;
						
					}

					if(string.IsNullOrEmpty(arrayKey))
					{
						throw new InvalidDataException("No top level array found");
					}
					
					Set rSet = new Set();
					string name = arrayKey; // Get the first node name.  All objects will be assigned to this name
					
					// Nodes under the arrayKey (named Set) may or may not have a root element, so we insert a null
					// to notify the parser there is no root element, and it should assign each key name directly to
					// the obj (an Set object) that is shared between all Set nodes.
					stack.Push(null);
					
					// Internal recursive methodto parse out the next Set object
					InternalNextObject(null, out rSet);
					
					// If there is an empty Set that did not close a top-level element ({} before ']' or ','), it means the previous Set was the last in the json string.
					if( rSet != null && (rSet.Count > 0 || (stopParsing && this.lastEncountered != '}')) )
					{
						// All RSet objects must be contained in an Set. 
						// RSet json strings must start with a '[' that declares an array.
						Set temp = new Set();
						temp.Add(name, rSet);
						nextSet = temp;
						return true;
					}
					
					return false;
				}
				
				private void InternalNextObject(string key, out Set parentSet)
				{
					char c;
					RSetObject obj = null;
					parentSet = new Set();
					
					// We expect a ',' the first time we hit a json object, 
					// this indicates a new sibling object node;
					while( !stopParsing && this.FindJsonType(out c) )
					{
						// we search to the end of the array, or a new start to an Set object
						switch(c)
						{
							case ',': // next object
							case '{': // start new Set, or a new key value pair has been found
							
								// This will find the '{' character following a sibling ',' character
								if(c == ',' && key == null)
								{
									if(!FindChar('{'))
									{
										throw new InvalidDataException(this.RenderFindCharErrorMessage('{'));
									}
								}
								
								// An empty object body is skipped; the loop then consumes the '}'
								// itself.
								if(reader.Peek() == '}')
								{
									continue;
								}
								
								// Next is a string end token. We dont consume this and allow
								// the next iteration to continue and encounter the quote again.
								// Then another call to next string will be issued becaues we are
								// in the valid state to find a quoted key.
								if((key = NextString()) == null) 
								{
									return;
								}
								
								if(stack.Count == 0)
								{
									// Stored only, and never read in the parser shown.
									stopParseAfterKeyName = key;
								}
								
								if(!FindChar(':'))
								{
									throw new InvalidDataException(this.RenderFindCharErrorMessage(':'));
								}

								// if it is a string or not.  If it is we read it in here, otherwise
								// the top of the loop will continue with a '{' and we will recursively
								// call parse for a new Set node.
								if(Welronix.RSet.RSetObject.IsValueType(key))
								{
									string untypedValue = NextValue(key);
									// obj keeps only the last value read in this loop; the '}'
									// below uses it to decide how to wrap the result.
									obj = RSetObject.Create(key, untypedValue);
								}
								// Sets are nested inside the RSet Set element.  We know
								// we found an Set element when we hit a '{' char after calling
								// FindChar.
								// This also means we have to recursively call parse to find
								// the next Set node element.
								else
								{
									stack.Push(key);
									Set nextSet;
									InternalNextObject(key, out nextSet);
									foreach(KeyValuePair<string, RSetObject> pair in nextSet)
									{
										// In this state, we don't know the root node is, and have to use the
										// nodeName passed into the method.  The key name is in the pair.
										parentSet.Add(pair.Key, pair.Value);
									}
								}

								break;
										
							// We know we found the end of a Set object
							// and can add it to the set array, and return the 
							// array to the caller
							case '}':
								
								// Throws InvalidOperationException when the '}' does not match an
								// open object.
								string name = stack.Pop();
								
								// root node is un-nested XML's, and absent in JSON, and signified by a null name. 
								if( name != null && obj != null)
								{
									parentSet.Add(name, obj);
									return;
								}
								else if (name != null)
								{
									Set temp = new Set();
									temp.Add(name, parentSet);
									parentSet = temp;
									
									return;
								}
								else
								{
									// We found the end of the Set object, we can exit, but we need
									// to know if the last valid token was a array end element
									if(!FindChar(new char[]{']','}',','}))
									{
										throw new InvalidDataException(this.RenderFindCharErrorMessage("Failed to find closing root object closing tag"));
									}
									
									// After the closing ']', the next call must read a new array
									// key.
									if(this.lastEncountered == ']')
									{
										this.arrayKey = null;
									}
									
									// Stops the enclosing loops, so each NextObject call returns
									// exactly one top-level element.
									stopParsing = true;
									return;
								}
								
							// This is important, for some reason we hit end of rvlset without
							// finding the opening '{'.  This also means that nested
							// arrays will not be parsed.
							case '[':
								// A bare array under a key ends this nested object straight away,
								// so keys after the array in the same object are not read here.
								Array array = new Array();
								
								NextArray(array);
								
								parentSet.Add(key, array);
								
								stack.Pop();
								
								return;
								
							// we found end of array here, but if we were nested, it would
							// mean we found the end of the root rvlset array
							case ']':
								break;	
						}
					}
				}
				
				private void NextArray(Array array)
				{
					string arrayValueType = null;
					
					char c;
					RSetObject obj = null;
					
					// We expect a ',' the first time we hit a json object, 
					// this indicates a new sibling object node;
					while( this.FindJsonType(out c) )
					{
						switch(c)
						{
							case '{':
								
								// Invariant: While we are looking for a '{' char to declare a
								// new array Set object, we should always find its key name first
								
								// Get the key name string
								arrayValueType = this.NextString();
								
								// Find the ':' char
								if(!FindChar(':'))
								{
									throw new InvalidDataException(this.RenderFindCharErrorMessage(':'));
								}
																
								// If this is a value array, then we have to find the next value char.
								// Otherwise we have to return and our caller needs to continue to treat
								// the '[' char as a valid starting array token.
								if(RSetObject.IsValueType(arrayValueType))
								{
									// Find next value char
									
									string untypedValue = this.NextValue(arrayValueType);
									
									// Create gives null for names it does not know, and such items
									// are dropped.
									if( (obj = RSetObject.Create(arrayValueType, untypedValue)) != null )
									{
										array.Add(obj);
									}
				
								}
								break;
									
							case '[':
								if(arrayValueType == null)
								{
									throw new InvalidDataException("No key found when parsing nested array");
								}
								
								Set set = new Set();
								Array nestedArray = new Array();
								NextArray(nestedArray);
								
								set.Add(arrayValueType, nestedArray);
								array.Add(set);	
								break;
								
							case ']':
								return;
							
							case ',':
							
								break;
							
							case '}':
							
								break;	
						}
					}
				}
				
				private string NextValue(string valueType)
				{
					if(valueType == null)
						valueType = "";
					
					// A null type becomes an empty string and falls through to reading a quoted
					// string.
					if(valueType.Equals(Bool.Name))
						return NextBool();
					
					if(valueType.Equals(Integer.Name) || valueType.Equals(Real.Name))
					{
						return NextNumber();
					}

					return NextString();
				}
				
				private string NextBool()
				{
					char[] boolTrue = new char[]{'t','r','u','e'};
					char[] boolFalse = new char[]{'f','a','l','s','e'};
					char[] expectedStack;
					int c;
					
					while(System.Array.IndexOf(ignoreChars, (char) reader.Peek()) >= 0)
					{
						reader.Read();
						readPosition++;
					}
					
					if((c = reader.Peek()) == -1)
					{
						this.lastEncountered = -1;
						return null;
					}
					
					if(c == 't')
						expectedStack = boolTrue;
					else if(c == 'f')
						expectedStack = boolFalse;
					else
						throw new InvalidDataException(this.RenderFindCharErrorMessage("true/false"));
					
					// NextChar skips whitespace, so "t r u e" is also accepted.
					for(int i=0;i<expectedStack.Length;i++)
					{
						if(NextChar() != expectedStack[i])
							throw new InvalidDataException(this.RenderFindCharErrorMessage(expectedStack[i]));					
					}
					
					return new string(expectedStack);
				}
				
				/// <summary>
				/// Scans digits, sign and exponent characters only loosely; the text is checked
				/// later by the type's own parse.
				/// </summary>
				private string NextNumber()
				{
					StringBuilder builder = new StringBuilder();
					bool hasDecimal = false;
					int c;
					
					if( ((c = NextChar()) == '-') || (c >= '0' && c <= '9')  )
					{
						builder.Append((char) c);
						while(true)
						{
							if( (c = reader.Peek()) == -1 )
							{
								break;
							}
							else if( c >= '0' && c <= '9' || c == '.' || c == 'e' || c == 'E' || c == '-' || c == '+')
							{
								if( c == '.' )
								{
									if(hasDecimal)
									{
										// A second '.' ends the number, leaving it unread for the
										// next token.
										break;
									}
									
									hasDecimal = true;
								}
								
								builder.Append(NextChar());
								
								continue;
							}
							else
							{
								break;
							}
						}
					}
					else
					{
						throw new InvalidDataException(this.RenderFindCharErrorMessage("Invalid number prefix"));
					}
					
					return builder.ToString();
				}
				
				private string NextString()
				{
					int peek, c;
					string data = "";

					// Reaching the end of input here returns null, which callers treat as the end
					// of the input.
					if((peek = reader.Peek()) == -1)
					{
						this.lastEncountered = -1;
						return null;
					}
					
					// Find a valid string open character
					if( !FindChar('"') )
					{
						throw new InvalidDataException(this.RenderFindCharErrorMessage('"'));
					}
					
					while( ((c = reader.Read()) != -1) && c != '"')
					{
						readPosition++;

						// if we encounter the start of an esacaped character,
						// unescape the next character(s) and incorporate it in the result
						if( c == '\\' )
						{
							c = reader.Read();
							readPosition++;
							
							// Unescape unicode chars
							if( c == 'u')
							{
								char[] charArray = new char[4];
								if( reader.Read(charArray, 0, 4) == 4 )
								{
									readPosition += 4;
									// Invalid hex digits make Convert throw FormatException, not
									// InvalidDataException.
									c = Convert.ToInt32(new string(charArray), 16);
								}
								else
								{
									throw new InvalidDataException("Unexpected EOF while unescaping character");
								}
							}
							else if( c == 'n' ) c = '\n';
							else if( c == 't' ) c = '\t';
							else if( c == 'r' ) c = '\r';
							else if( c == 'b' ) c = '\b';
							else if( c == 'f' ) c = '\f';
						}
						
						// Repeated string concatenation; long strings cost quadratic time.
						data += ((char) c).ToString();
					}
					
					if(c == -1)
					{
						throw new InvalidDataException(this.RenderFindCharErrorMessage('"'));
					}
					
					readPosition++;
					return data;
				}
				
				private bool FindJsonType(out char c)
				{
					c = char.MaxValue;
					
					if(this.FindChar(this.jsonTypes, this.ignoreChars, out this.lastEncountered))
					{
						c = (char) this.lastEncountered;
						return true;
					}
					return false;
				}

				private bool FindChar(char c)
				{
					this.singleChar[0] = c;
					return this.FindChar(singleChar, this.ignoreChars, out this.lastEncountered);
				}
				
				private bool FindChar(char[] chars)
				{
					return this.FindChar(chars, this.ignoreChars, out this.lastEncountered);
				}
				
				// Searches for the specified char, providing additional functionality
				// to control the behavior when an unexpected char is found.
				private bool FindChar(char[] chars, char[] ignore, out int encountered)
				{
					int c;
					char lastValidChar = char.MaxValue;
					char ignoredChar;
					bool isValidOrIgnoredChar = false;
					
					while ( (c = reader.Read()) != -1 )
					{
						readPosition++;
						
						isValidOrIgnoredChar = false;
						
						// Check to see if the char is in our expected token list
						for(int i=0;i<chars.Length;i++)
						{
							if(c == chars[i])
							{
								lastValidChar = chars[i];
								isValidOrIgnoredChar = true;
								break;
							}
						}
						
						// Check to see if the char is in our ignore list
						if(!isValidOrIgnoredChar && ignore != null)
						{
							ignoredChar = (char) c;
							for(int i=0;i<ignore.Length;i++)
							{
								if(ignoredChar == ignore[i])
								{
									isValidOrIgnoredChar = true;
									break;
								}
							}
						}
						
						// Break the while loop if we found a valid, or ignored json character.
						// We dont break if the ignored character was WHITESPACE, as this is our
						// default ignore character.
						if(!isValidOrIgnoredChar || lastValidChar != char.MaxValue)
						{
							break;
						}
					}
					
					encountered = c;
					// Once a wanted character is found, lastValidChar is set and the loop ends, so
					// encountered equals it only on a match.
					return encountered == lastValidChar;
				}
				
				private char NextChar()
				{
					return this.NextChar(this.ignoreChars);
				}
				
				
				// Reads the next char in the json string, ignoring the default ignore chars
				private char NextChar(char[] ignore)
				{
					int c;
					char nextValidChar = char.MaxValue;
					char ignoredChar;
					bool isValidOrIgnoredChar = false;
					
					while ( (c = reader.Read()) != -1 )
					{
						readPosition++;
						
						isValidOrIgnoredChar = false;
						
						// Check to see if the char is in our ignore list
						if(ignore != null)
						{
							ignoredChar = (char) c;
							for(int i=0;i<ignore.Length;i++)
							{
								if(ignoredChar == ignore[i])
								{
									isValidOrIgnoredChar = true;
									break;
								}
							}
						}
						
						// If the character wasnt in our ingore list, then this is 
						// the next valid character
						if(!isValidOrIgnoredChar)
						{
							nextValidChar = (char) c;
							break;
						}
					}
					
					// Returns char.MaxValue at end of input, which callers see as a mismatch.
					return nextValidChar;
				}
				
				private bool IsEOF
				{
					get { return lastEncountered == -1; }
				}
				
				private string RenderFindCharErrorMessage(char c)
				{
					return this.RenderFindCharErrorMessage(new string(new char[]{c}));
				}
				
				private string RenderFindCharErrorMessage(string s)
				{
					return string.Format("Expected '{0}' but got {1} at position {2}", s, this.lastEncountered == -1 ? "EOF" : "'" + (char) lastEncountered + "'", this.readPosition);
				}
			}
		}
	}	
}
