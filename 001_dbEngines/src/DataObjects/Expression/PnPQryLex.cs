/*
 * Turns a query text into tokens for the parser, one token per getsym call. The lexer keeps one
 * character of lookahead in ch, with cc pointing just past it, and every scanning helper reads and
 * leaves ch that way so they can be chained. After each call, symbol holds the token kind: a
 * literal's value goes to m_aData, and an identifier or parameter name goes to m_aIdent. Whether a
 * '+' or '-' joins a following number depends on the previous token, kept in prevsym. The parser
 * saves and restores the whole state through CopyFrom when it needs to backtrack.
 */
using System;
using System.Text;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	internal class PnPQryLex
	{
		/// <summary>
		/// Shared identifier slot: getsym overwrites Delimited and Body of this one object for
		/// every identifier, delimited identifier and parameter it returns.
		/// </summary>
		internal PnPIdent m_aIdent = new PnPIdent(string.Empty); 
		internal EQryToken symbol, lastsym;
		/// <summary>
		/// Value of the last literal, stored as int, long, double, string or Guid. getsym only
		/// writes it when it returns eQryLiteral, so after other tokens it still holds an earlier
		/// value.
		/// </summary>
		internal object m_aData; 
		/// <summary>
		/// Set to cc at the start of each token scan, before blanks are skipped; the parser uses it
		/// as the source position of nodes and errors.
		/// </summary>
		internal int cprev; 

		private string line; 
		/// <summary>
		/// cc is the index of the next character to read, and ch is the character already read from
		/// cc-1, so ch is always one step ahead.
		/// </summary>
		private int cc; 
		private char ch;
		/// <summary>
		/// Token returned by the previous getsym; decides whether a sign is unary.
		/// </summary>
		private EQryToken prevsym; 

		/// <summary>
		/// Reads the first character into ch so the first getsym can start scanning at once.
		/// </summary>
		internal PnPQryLex(string str)

		{
			line = str;
			prevsym = EQryToken.eQryStart; 
			lastsym = EQryToken.eQryStart; 
			symbol = EQryToken.eQryStart; 
			cprev = 0;
			cc = 0;
			m_aData = null; 			
			ch = if_getch(); 
		}

		/// <summary>
		/// Leaves line null, so Init must run before getsym, which reads line.Length. The parser
		/// creates such empty instances as targets for CopyFrom.
		/// </summary>
		internal PnPQryLex()

		{			
			prevsym = EQryToken.eQryStart; 
			lastsym = EQryToken.eQryStart; 
			symbol = EQryToken.eQryStart; 
			cprev = 0;
			cc = 0;
			m_aData = null; 			
		}

		internal void Init(string str)
		{
			line = str;
			prevsym = EQryToken.eQryStart; 
			lastsym = EQryToken.eQryStart; 
			symbol = EQryToken.eQryStart; 
			cprev = 0;
			cc = 0;
			m_aData = null; 			
			ch = if_getch(); 

		}

		/// <summary>
		/// True only for literals stored as int; a number that fell back to long, or any double,
		/// gives false.
		/// </summary>
		internal bool is_integer()
		{
			if (m_aData == null) return false; 

			return (symbol == EQryToken.eQryLiteral && m_aData.GetType() == typeof(int)); 
		}

		/// <summary>
		/// Zero counts as unsigned.
		/// </summary>
		internal bool is_unsigned()
		{
			if (is_integer())
				if ((int)m_aData < 0)
					return false;
				else return true;
			else return false;

		}


		internal bool is_compare()
		{
			return (
				symbol == EQryToken.eQryEQLSym || 
				symbol == EQryToken.eQryNEQSym ||
				symbol == EQryToken.eQryLSSSym || 
				symbol == EQryToken.eQryLEQSym || 
				symbol == EQryToken.eQryGTRSym || 
				symbol == EQryToken.eQryGEQSym 
				);
		}



		/// <summary>
		/// Returns the next token and also stores it in symbol. The loop repeats only when a unary
		/// '+' is dropped; every other branch breaks or returns.
		/// </summary>
		internal EQryToken getsym()
		{
			char	sign;
			String	temp = string.Empty;

			try
			{
				do
				{
					// lastsym keeps the token before this one for callers.
					cprev = cc; 
					lastsym = symbol;

					ch = find_nonblank();
					// End of input; every later call returns it again.
					if (ch == '\0')
					{
						symbol = EQryToken.eQryEnd; 
						prevsym = symbol; 
						return symbol;
					}

					// Single quotes give a string literal of at most 255 characters, and a doubled
					// quote inside stands for one quote, so 'it''s' yields it's.
					if (ch == '\'')
					{
						if (!get_string(ref temp, 255, '\''))
							throw new PnPExpressionException(EQryError.eQryErSynWrStr); 
						m_aData = temp; 
						symbol = EQryToken.eQryLiteral;
						prevsym = symbol; 
						return symbol; 
					}

					// Double quotes give a delimited identifier, which may hold blanks or keyword
					// text; an empty one is rejected.
					if (ch == '"')
					{
						if (!get_string(ref temp, 255, '"'))
							throw new PnPExpressionException(EQryError.eQryErSynWrStr); 

						if (temp.Length == 0)
							throw new PnPExpressionException(EQryError.eQryErSynWrongToken);

						m_aIdent.Delimited = true; 
						m_aIdent.Body = temp; 
						symbol = EQryToken.eQryIdentSym;
						prevsym = symbol; 
						return symbol; 
					}

					if (Char.IsLetter(ch))
					{
						temp = getword();
						EQryToken t; 
						// Keywords are checked first, so a word that FindKWord knows never becomes
						// a plain identifier.
						if ((t = PnPTokens.Instance().FindKWord(temp)) != EQryToken.eQryTokenUndef)
							symbol = t; 
						else if (string.Compare(temp, "GUID", StringComparison.OrdinalIgnoreCase) == 0)
						{
							// The quote must follow GUID directly, with no blank between them.
							if (ch != '\'')
								throw new PnPExpressionException(EQryError.eQryErSynWrStr);

							// Only peeks: get_string reads the character at cc itself, which
							// consumes the opening quote.
							ch = nextchar(); 
							if (!get_string(ref temp, 40, '\''))
								throw new PnPExpressionException(EQryError.eQryErSynWrStr); 
							// Text that Guid cannot parse throws here and leaves getsym as
							// eQrySQLDATANUMRANGE.
							m_aData = new Guid(temp); 
							symbol = EQryToken.eQryLiteral;
							prevsym = symbol; 
							return symbol; 
						}
						else 					
						{
							m_aIdent.Delimited = false; 
							m_aIdent.Body = temp;
							symbol = EQryToken.eQryIdentSym; 
						}
						break; 
					}

					if (Char.IsDigit(ch))
					{
						getnumber(false);
						break;
					}

					// two character operator
					if (ch == '|' && nextchar() == '|')
					{					
						// The first if_getch consumes the second '|' and the next one moves past
						// it. A single '|' falls through to the eQryLexErr branch.
						symbol = EQryToken.eQryConcSym; 
						if_getch();		// two chara operator |'|'
						ch = if_getch();	// advnace
					}
					else if (ch == '<' || ch == '>')
					{
						// Recognizes <=, >= and <>, and otherwise the single < or >.
						char	lgt = ch; 
						ch = if_getch();
						if (ch == '=')
						{
							if (lgt == '<') 
								symbol = EQryToken.eQryLEQSym; 
							else symbol = EQryToken.eQryGEQSym;
							ch = if_getch();
						}
						else if (ch == '>')
						{
							if (lgt != '<') break;
							symbol = EQryToken.eQryNEQSym; 
							ch = if_getch();						
						}
						else if (lgt == '<')	// 1 character operator
							symbol = EQryToken.eQryLSSSym; 
						else symbol = EQryToken.eQryGTRSym;							
					}
					else if (ch == '=')
					{
						symbol = EQryToken.eQryEQLSym;
						ch = if_getch();
					}
					else if (ch == '*')
					{
						symbol = EQryToken.eQryStarSym;
						ch = if_getch();
					}
					else if (ch == '/')
					{
						symbol = EQryToken.eQryDivSym;
						ch = if_getch();
					}
					else if (ch == ',')
					{
						symbol = EQryToken.eQryCOMMA;
						ch = if_getch();
					}
					else if (ch == '.')
					{							
						// is it a float number (like: .345)
						if (Char.IsDigit(nextchar()))
							getnumber(false);
						else
						{
							// A lone dot separates qualified names such as a.b. A dot followed by
							// a digit went to getnumber above, so .345 becomes the double 0.345.
							symbol = EQryToken.eQryDOT;
							ch = if_getch();
						}
					}
					else if (ch == ':')
					{
						// A colon directly followed by a letter starts a named parameter such as
						// :name; otherwise it is a plain colon token.
						ch = if_getch();
						if (Char.IsLetter(ch))
						{
							temp = getword();										
							m_aIdent.Delimited = false; 
							m_aIdent.Body = temp;
							symbol = EQryToken.eQryParameter;
						}
						else
							symbol = EQryToken.eQryCOLON;
					}
					else if (ch == '(')
					{
						symbol = EQryToken.eQryLPAREN;
						ch = if_getch();
					}
					else if (ch == ')')
					{
						symbol = EQryToken.eQryRPAREN;
						ch = if_getch();
					}
					else if ((ch == '-' || ch == '+') && 
						(prevsym == EQryToken.eQryLPAREN || 
						prevsym == EQryToken.eQryStart || 
						(prevsym >= EQryToken.eQryEQLSym && prevsym <= EQryToken.eQryGTRSym) ||
						(prevsym >= EQryToken.eQryANDSym && prevsym <= EQryToken.eQryNOTSym) ||
						(prevsym == EQryToken.eQryStart || prevsym == EQryToken.eQryCOMMA || (prevsym >= EQryToken.eQryMinusSym && prevsym <= EQryToken.eQryDivSym))
						)
						)
					{
						// take a look ahead 
						sign = ch;
						// Reached only when no left operand precedes: at start, or after '(', a
						// comma, a comparison, AND to NOT, or an arithmetic operator. These ranges
						// depend on the declaration order of EQryToken.
						ch = if_getch();
						ch = find_nonblank();
						// Blanks between sign and number are allowed, so after '=' the text - 5
						// becomes the literal -5. A '-' before anything else becomes eQryMinusSym,
						// while a '+' is dropped and the loop scans the next token.
						if (Char.IsDigit(ch) || ch == '.')
						{
							getnumber(sign == '-');
							break;
						}
						else if (sign == '-')
						{
							symbol = EQryToken.eQryMinusSym; 
							break;
						}
						continue;
					}
					else if (ch == '+')
					{
						symbol = EQryToken.eQryPlusSym;
						ch = if_getch();
					}
					else if (ch == '-')
					{
						// After an identifier or literal the sign is not unary, so a-1 lexes as a,
						// minus, 1.
						symbol = EQryToken.eQryMinusSym;
						ch = if_getch();
					}
					else 
					{
						// Any other character yields eQryLexErr and is consumed.
						symbol = EQryToken.eQryLexErr;
						ch = if_getch();
					}
					break;

				}
				while (true);
			}
			catch (PnPExpressionException) 
			{
				throw;
			}
			catch (Exception) 
			{
				// Parse failures from numbers or GUIDs, such as a long overflow or a malformed
				// GUID, are reported as eQrySQLDATANUMRANGE. The lexer's own errors pass through
				// unchanged.
				throw new PnPExpressionException(EQryError.eQrySQLDATANUMRANGE); 
			}
			// Kept for the unary-sign check of the next call.
			prevsym = symbol; 
			return symbol;
		}

		//
		//	if_getch
		//
		private char if_getch()
		{
			char	ch;

			// Past the end it keeps returning '\0' without advancing cc.
			if (cc >= line.Length)
				return '\0';

			ch = line[cc++];

			// Line breaks become blanks, so find_nonblank skips them too.
			if (ch == '\n' || ch == '\r')
				ch = ' ';

			return ch;
		}

		//
		// getword
		//
		private String getword()
		{
			String	word="";

			// Starts from the character already in ch and stops on the first other character,
			// which is left in ch.
			while (Char.IsLetterOrDigit(ch) || ch == '_')
			{
				word += ch;
				ch = if_getch();
			}

			return word;
		}

		//
		// getdigits
		//
		private void getdigits(ref StringBuilder str)
		{
			while (Char.IsDigit(ch))
			{
				str.Append(ch);
				ch = if_getch();
			}
		}

		//
		// get_unsigned
		//
		private uint get_unsigned()
		{
			StringBuilder	str = new StringBuilder(32);

			getdigits(ref str);

			// Input with no digits gives uint.MaxValue.
			if (str.Length == 0)
				return uint.MaxValue;

			return uint.Parse(str.ToString());
		}


		//
		// NAME
		//    getnumber
		//
		// INPUTS
		//    sign - true if the number is preceded by a minus sign.
		//
		// RESULT
		//    getnumber reads a numeric value from the input stream and stores
		//    it as an int, a long or a double.  A number with an exponent 
		//    that has no digits raises an expression exception.
		//
		private bool getnumber(bool sign)
		{
			bool	dot;
			StringBuilder number = new StringBuilder(64);

			if (sign)
				number.Append("-");


			symbol = EQryToken.eQryLiteral; 
			dot = false; 


			// With a leading dot, nothing is read here, and the dot branch below collects the
			// fraction.
			getdigits(ref number);

			if (ch == '.')
			{
				number.Append(ch);
				ch = if_getch();
				getdigits(ref number);
				dot = true;
			}
			else
			{
				dot = false;
			}

			// Forms such as 1e5 or 2.5E-3 always become double; 1e with no digit after it throws.
			if (Char.ToUpper(ch) == 'E')
			{
				number.Append(ch);
				ch = if_getch();

				if (ch == '-' || ch == '+')
				{
					number.Append(ch);
					ch = if_getch();
				}

				if (!Char.IsDigit(ch))
					throw new PnPExpressionException(EQryError.eQrySQLDATANUMRANGE); 

				getdigits(ref number);
				m_aData = double.Parse(number.ToString(), System.Globalization.NumberFormatInfo.InvariantInfo); 
			}
			else if (!dot)
			{
				// Whole numbers try int first and fall back to long, so 3000000000 is stored as
				// long. A value beyond long throws, and getsym reports it as eQrySQLDATANUMRANGE.
				try
				{
					m_aData = int.Parse(number.ToString());  
				}
				catch(OverflowException)
				{
					m_aData = long.Parse(number.ToString()); 
				}
			}
			else 
			{
				// InvariantInfo makes '.' the decimal separator whatever the culture.
				m_aData = double.Parse(number.ToString(), System.Globalization.NumberFormatInfo.InvariantInfo);
			}
			
			return true; 
		}


		//
		// get_string
		//
		private bool get_string(ref String	 str, int len, char quota)
		{
			int i; 
			StringBuilder buffer = new StringBuilder(256); 
			str = string.Empty;

			// Starts at the character after the opening quote. A quote followed by another quote
			// appends one quote; a quote followed by anything else ends the string, with ch
			// already past it. Reaching the end of input first throws eQryErSynMisQuot, and more
			// than len characters throws eQryErSynLongStr.
			ch = if_getch();
			i = 0;

			while (ch != '\0')
			{
				if (ch == quota)
				{
					ch = if_getch();
					if (ch != quota)
					{
						str = buffer.ToString();
						return true;
					}
				}

				if (i < len)
				{
					buffer.Append(ch); 
					i++;
				}
				else
				{
					str = string.Empty;
					throw new PnPExpressionException(EQryError.eQryErSynLongStr);
				}
				ch = if_getch();
			}

			if (ch != quota)
			{
				str = string.Empty;
				throw new PnPExpressionException(EQryError.eQryErSynMisQuot);
			}

			ch = if_getch();
			return true;
		}

		//
		// find_nonblack
		//
		private char find_nonblank()
		{
			while (ch == ' ' || ch == '\t')
				ch = if_getch();

			return ch;
		}

		private char nextchar()
		{
			return cc < line.Length ? line[cc] : '\0'; 
		}

		/// <summary>
		/// Character before the one in ch, since cc already points past ch.
		/// </summary>
		private char prevchar()
		{
			if (cc >= 2)
				return line[cc-2]; 

			return '\0'; 
		}

		/// <summary>
		/// Copies every field of the scanning state, so a saved copy lets the parser rewind to this
		/// exact token.
		/// </summary>
		internal void CopyFrom(PnPQryLex other)
		{
			symbol = other.symbol; 
			m_aData =other.m_aData; 
			m_aIdent = other.m_aIdent; 
			cprev = other.cprev; 
			line = other.line; 
			cc = other.cc; 
			ch = other.ch; 
			prevsym = other.prevsym; 
			lastsym = other.lastsym; 
		}
	}

}
