/*
 * Recursive-descent parser that turns condition or expression text into a tree of nodes built by a
 * PnPQryProduction factory. ParseCondition enters at do_condition, which descends through OR, AND,
 * NOT, parenthesized conditions and predicates down to expression, term, factor and primary.
 * ParseExpression enters directly at the arithmetic level. Each method reads the current token
 * from the shared lexer and leaves it on the first token it did not consume. Where a token can
 * start two constructs, the parser saves the lexer state, tries one reading and restores the state
 * on failure.
 */
using System;
using System.Collections;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	public class PnPQryParser
	{
		/// <summary>
		/// Single lexer shared by all methods; its current symbol is the parser's one-token
		/// lookahead.
		/// </summary>
		private PnPQryLex		m_Lex = null; 
		/// <summary>
		/// Factory for every node. SetProduction replaces it, and Init only creates one when it is
		/// null.
		/// </summary>
		private PnPQryProduction	m_pProductions = null; 
		/// <summary>
		/// Collects a PnPFilterParameter for each :name occurrence. Init does not clear it, so
		/// entries and indexes accumulate across parses on the same instance.
		/// </summary>
		private PnPFilterParametersCollection	m_params = null; 
		/// <summary>
		/// Set to zero in the constructors and in Init; errors are reported by exceptions.
		/// </summary>
		private int				m_iSynErrPos = 0;
		private int				m_eSynError = 0; 



		//
		// Constructor 
		//
		public PnPQryParser()
		{
			m_iSynErrPos = 0;
			m_eSynError = 0;
			m_Lex = new PnPQryLex(); 
			m_pProductions = new PnPQryProduction(); 

			m_params = new PnPFilterParametersCollection(); 
		}

		//
		// Constructor 
		//
		internal PnPQryParser (String str)
		{
			m_Lex = new PnPQryLex(str); 
			m_iSynErrPos = 0;
			m_eSynError = 0;
			m_pProductions = new PnPQryProduction(); 

			m_params = new PnPFilterParametersCollection(); 
		}

		//
		// Init 
		//
		internal void Init(String str)
		{
			// Resets the lexer and reads the first character; callers then call getsym to load the
			// first token.
			m_Lex.Init(str); 

			m_iSynErrPos		= 0;
			m_eSynError		= 0; 

			if (m_pProductions == null)
				m_pProductions = new PnPQryProduction(); 
		}

		internal int GetErrPos()
		{
			return m_iSynErrPos; 
		}
		internal int GetSynError()
		{
			return m_eSynError; 
		}

		public void SetProduction(PnPQryProduction p)
		{
			m_pProductions = p; 
		}

		public PnPQryNode ParseExpression(string expression)
		{
			PnPQryNode	node; 

			try
			{
				Init(expression); 
				// Init is followed by one getsym because every grammar method expects its first
				// token already loaded in m_Lex.symbol.
				m_Lex.getsym();
				node = do_expression(); 

				return node; 
			}
			catch(PnPExpressionException pex)
			{
				// Rethrows with the full text and the lexer position at the failing token, so the
				// error carries where in the input parsing stopped.
				throw new PnPExpressionException(pex.ExpressionErrorCode, expression, m_Lex.cprev);
			}
		}

		public PnPQryNode ParseCondition(string condition)
		{
			PnPQryNode	node; 

			try
			{

				Init(condition);
				m_Lex.getsym();
				node = do_condition(); 

				return node; 
			}
			catch(PnPExpressionException pex)
			{
				throw new PnPExpressionException(pex.ExpressionErrorCode, condition, m_Lex.cprev); 
			}
		}

		public PnPFilterParametersCollection Parameters
		{
			get{ return m_params; }
		}

		/// <summary>
		/// True when the word needs double quotes as a column name: it holds a blank, its first
		/// token is not a plain identifier (a keyword or a number, for example), or lexing fails.
		/// Only the first token is examined, and the call resets this parser's lexer.
		/// </summary>
		public bool ColumnNeedsQuote(string word)
		{
			if (word.IndexOf(' ') >= 0)
				return true; 

			try
			{
				Init(word);
				EQryToken token = m_Lex.getsym();
				return token != EQryToken.eQryIdentSym; 
			}
			catch(PnPExpressionException) 
			{
				return true; 
			}
		}

		/// <summary>
		/// Consumes an identifier and, if a dot follows, the dot as well, returning true only in
		/// that case. q receives the lexer's identifier object.
		/// </summary>
		internal bool qualifier(ref PnPIdent q)
		{
			if (m_Lex.symbol != EQryToken.eQryIdentSym) 
				return false;

			q = m_Lex.m_aIdent; 
			m_Lex.getsym();

			if (m_Lex.symbol == EQryToken.eQryDOT)
			{
				m_Lex.getsym();
				return true;
			}

			return false;
		}

		internal	PnPQryLiteral do_literal()
		{
			// Position is taken before advancing. m_aData is read after getsym, which only writes
			// it when it returns another literal.
			int position = m_Lex.cprev; 
			m_Lex.getsym(); 
			PnPQryLiteral p = m_pProductions.makeLiteral(); 
			p.Data = m_Lex.m_aData; 

			p.Position = position; 
			return p; 
		}

		internal	PnPQryLiteral do_boolliteral(bool bTrue)
		{
			int position = m_Lex.cprev; 
			m_Lex.getsym(); 
			PnPQryLiteral p = m_pProductions.makeLiteral(); 
			p.Data= bTrue; 
			p.Position = position; 

			return p; 
		}

		/// <summary>
		/// Collects a dotted name such as schema.table.column, one part per identifier. Returns
		/// null when the current token is not an identifier; a trailing dot is consumed.
		/// </summary>
		internal	PnPQryObjectName objectName()
		{
			PnPQryObjectName	name = null; 
			int position = m_Lex.cprev; 

			while (m_Lex.symbol == EQryToken.eQryIdentSym)
			{
				if (name == null)
				{
					name = m_pProductions.makeObjectName();
					name.Position = position; 
				}

				name.PushBack(m_Lex.m_aIdent); 

				m_Lex.getsym();
				if (m_Lex.symbol != EQryToken.eQryDOT)
					break;
				m_Lex.getsym(); 
			}

			return name; 
		}

		internal	PnPQryNode colReference()
		{
			PnPQryObjectName name = null; 

			int position = m_Lex.cprev; 

			if (m_Lex.symbol != EQryToken.eQryIdentSym)
				throw new PnPExpressionException(EQryError.eQryErSynMisCol);
			name = objectName(); 

			PnPQryObjectRef pRef = m_pProductions.makeObjectRef(); 
			pRef.Position = position; 
			pRef.Name = name; 

			return pRef; 
		}

		//
		// idef_function
		//
		internal	PnPQryNode idef_function(bool bThrow)
		{
			ArrayList args = null;
			PnPQryNode	arg = null; 
			PnPQryObjectName 	qualifier = null;
			int position = m_Lex.cprev; 

			PnPQryFunction pFunc = null; 

			// With bThrow false, failures return null, but tokens read so far stay consumed, so
			// the caller must restore the lexer.
			if (m_Lex.symbol != EQryToken.eQryIdentSym) 
			{
				if (bThrow)
					throw new PnPExpressionException(EQryError.eQryErSynMisCol);
				return null;
			}

			qualifier = objectName();

			if (m_Lex.symbol != EQryToken.eQryLPAREN) 
			{
				if (bThrow)
					throw new PnPExpressionException(EQryError.eQryErSynWrColSpec);
				return null;
			}

			pFunc = m_pProductions.makeFunction(); 
			pFunc.Qualifier = qualifier; 
			pFunc.Position = position; 

			// This getsym consumes the '('. An empty call f() leaves args, and so ArgumentList,
			// null.
			if (m_Lex.getsym() != EQryToken.eQryRPAREN)
			{
				for (; ; )
				{
					arg = do_expression();

					if (args == null)
						args = new ArrayList();
					args.Add(arg);

					if (m_Lex.symbol != EQryToken.eQryCOMMA)
						break;
					m_Lex.getsym();
				}
			}

			if (m_Lex.symbol != EQryToken.eQryRPAREN) 
			{
				if (bThrow)
					throw new PnPExpressionException(EQryError.eQryErSynUnbalPar); 
				return null;
			}

			m_Lex.getsym();

			pFunc.ArgumentList = args; 
			return pFunc; 
		}

		
		//
		// value_specification
		//
		internal PnPQryNode value_specification()
		{
			PnPQryNode	node = null; 
			int		position = m_Lex.cprev; 

			switch (m_Lex.symbol)
			{
				case EQryToken.eQryLiteral:
					node = do_literal(); 
					break; 
				case EQryToken.eQryTRUESym:
					node = do_boolliteral(true); 
					break; 
				case EQryToken.eQryFALSESym:
					node = do_boolliteral(false); 
					break; 
				// Every occurrence adds a new entry, even for a repeated name, and the node refers
				// to it by index; on a fresh parser, :a = :a gives indexes 0 and 1.
				case EQryToken.eQryParameter:
					PnPFilterParameter param = new PnPFilterParameter();  
					param.ParamName = m_Lex.m_aIdent; 
					m_params.Add(param); 

					node = m_pProductions.makeParRef();
					((PnPQryParRef)node).Index = m_params.Count - 1;
					((PnPQryParRef)node).Name = m_Lex.m_aIdent; 
					m_Lex.getsym();
					break; 
				// Tokens that cannot start a value throw eQryErSynExprEx, for example the ')' of
				// an empty IN list.
				default:
					throw new PnPExpressionException(EQryError.eQryErSynExprEx);
			}

			return node; 
		}
		

		internal	PnPQryValExprList valExprList()
		{
			PnPQryNode	node; 
			ArrayList arList = null;
			int position = m_Lex.cprev; 

			// Parses (e1, e2, ...) with at least one expression and keeps the values in order.
			if (m_Lex.symbol != EQryToken.eQryLPAREN)
				throw new PnPExpressionException(EQryError.eQryErSynNoLeftPar);
			m_Lex.getsym();

			for (; ;)
			{
				node = do_expression(); 
				
				if (arList == null)
					arList = new ArrayList(); 
				arList.Add(node);
				node = null; 

				if (m_Lex.symbol != EQryToken.eQryCOMMA)
					break;
				m_Lex.getsym();
			}

			if (m_Lex.symbol != EQryToken.eQryRPAREN)
				throw new PnPExpressionException(EQryError.eQryErSynUnbalPar);
			m_Lex.getsym();

			PnPQryValExprList valExprList = m_pProductions.makeValExprList();

			valExprList.Position = position; 
			valExprList.Values = arList; 

			return valExprList; 
		}

		internal	PnPQryNode primary()
		{
			PnPQryNode		node = null; 
			PnPQryLex		lpeek = new PnPQryLex();

			switch (m_Lex.symbol)
			{
				case EQryToken.eQryIdentSym:
					// try if it is a function
					// we need to lookahead and do the parantesis if we wanna do it 
					// correctely for things like: (customers.prime)*(customers.total)
					try
					{
						// The function attempt may advance the lexer and can throw from inside its
						// argument list; both kinds of failure end in the restore below. For price
						// * 2, objectName consumes price, finds no '(' and returns null, and the
						// lexer is rewound so colReference reads price again as a column.
						lpeek.CopyFrom(m_Lex); 
						node = idef_function(false);
					}
					catch {}

					if (node == null)
					{
						m_Lex.CopyFrom(lpeek); 
						node = colReference();
					}
					break;

				case EQryToken.eQryLPAREN:
					
					lpeek.CopyFrom(m_Lex); 

					// Parenthesized arithmetic only; a condition in parentheses is handled by
					// boolean_primary.
					m_Lex.getsym(); 
					node = do_expression(); 
					if (m_Lex.symbol != EQryToken.eQryRPAREN)
						throw new PnPExpressionException(EQryError.eQryErSynUnbalPar);
					m_Lex.getsym();		// step over parantesis 
					break; 

				default: 
					node =  value_specification();																
					break; 
			}
			return node; 
		}

		internal	PnPQryNode primary_set()
		{
			return primary(); 
		}


		internal	PnPQryNode factor()
		{
			PnPQryNode		node = null; 
			PnPQryNode		right = null; 
			bool			minus = false;
			bool			sign = false;
			int				position = m_Lex.cprev;

			// The lexer already folds a sign into a following number, so this mostly sees signs
			// before names or parentheses, as in -(a+b). A '+' produces no node.
			if ((m_Lex.symbol == EQryToken.eQryMinusSym) || (m_Lex.symbol == EQryToken.eQryPlusSym))
			{
				sign = true;
				if (m_Lex.symbol == EQryToken.eQryMinusSym)
					minus = true;
				m_Lex.getsym();
			}

			right = primary_set(); 

			if (sign)
			{
				if (minus)	// we must not create something when we have positiv sign
				{
					node = m_pProductions.makeUMinus(); 
					node.Position = position; 
					((PnPQryUMinus)node).Child = right; 
				}
				else
					node = right; 
			}
			else
				node = right; 

			return node; 
		}

		internal	PnPQryNode term()
		{
			PnPQryNode	left = null; 
			PnPQryNode	node = null;
			PnPQryNode	right = null; 
			EQryToken	opType; 
			int		position = 0; 

			left = factor(); 
			// Builds left-associative trees: a / b * c becomes Mul(Div(a, b), c), each node
			// positioned at its operator.
			while (m_Lex.symbol == EQryToken.eQryStarSym ||
				m_Lex.symbol == EQryToken.eQryDivSym)
			{
				position = m_Lex.cprev;
				node = left;
				left = null;
				opType = m_Lex.symbol; 
				m_Lex.getsym();
				right = factor(); 

				switch (opType)
				{
					case EQryToken.eQryStarSym:
						left = m_pProductions.makeMul(); 
						break; 
					case EQryToken.eQryDivSym:
						left = m_pProductions.makeDiv(); 
						break; 
				}

				left.Position = position; 
				((PnPQryArithm)left).Left = node; 
				((PnPQryArithm)left).Right = right; 
				right = null; node = null; 
			}

			return left; 
		}

		//
		// expression
		//
		internal	PnPQryNode expression()
		{
			PnPQryNode	left = null; 
			PnPQryNode	node = null;
			PnPQryNode	right = null; 
			EQryToken	opType; 
			int		position = m_Lex.cprev;
			EQryToken	sym = m_Lex.symbol; 

			left = term(); 
			// Same loop one level up, so * and / bind tighter: a - b || c becomes Concat(Sub(a,
			// b), c), with || at the precedence of + and -.
			while (m_Lex.symbol == EQryToken.eQryPlusSym	||
				m_Lex.symbol == EQryToken.eQryMinusSym ||
				m_Lex.symbol == EQryToken.eQryConcSym)
			{
				position = m_Lex.cprev; 
				node = left;
				left = null;
				opType = m_Lex.symbol;
				m_Lex.getsym();
				right = term(); 

				switch (opType)
				{
					case EQryToken.eQryPlusSym:
						left = m_pProductions.makeAdd(); 
						((PnPQryAdd)left).Left = node; 
						((PnPQryAdd)left).Right = right; 
						break; 
					case EQryToken.eQryMinusSym:
						left = m_pProductions.makeSub(); 
						((PnPQrySub)left).Left = node; 
						((PnPQrySub)left).Right = right; 
						break; 
					case EQryToken.eQryConcSym:
						left = m_pProductions.makeConcat(); 
						((PnPQryConcat)left).Left = node; 
						((PnPQryConcat)left).Right = right; 
						break; 
				}
				left.Position = position; 
				right = null; node = null; 
			}

			return left; 
		}

		internal PnPQryNode do_str_expression()
		{
			return expression(); 
		}

		internal PnPQryNode do_num_expression()
		{
			return expression();
		}

		//
		// do_expression
		//
		internal PnPQryNode do_expression()
		{
			return expression(); 
		}

		//
		// compare
		//
		internal	PnPQryNode compare(ref PnPQryNode node, EQryToken compOp)
		{
			PnPQryCompare	pCompare = null; 
			PnPQryNode		right; 
			int			position = m_Lex.cprev;

			// Called with the operator already consumed, so Position is that of the right operand.
			// compOp must be one of the six comparison tokens, which predicate ensures through
			// is_compare.
			right = do_expression(); 

			switch (compOp)
			{
				case EQryToken.eQryEQLSym:
					pCompare = m_pProductions.makeEq();
					break; 
				case EQryToken.eQryNEQSym:
					pCompare = m_pProductions.makeNeq();
					break; 
				case EQryToken.eQryLSSSym:
					pCompare = m_pProductions.makeLss();
					break; 
				case EQryToken.eQryLEQSym:
					pCompare = m_pProductions.makeLeq();
					break; 
				case EQryToken.eQryGTRSym:
					pCompare = m_pProductions.makeGtr();
					break; 
				case EQryToken.eQryGEQSym:
					pCompare = m_pProductions.makeGeq();
					break; 
			}

			
			pCompare.Left = node; 
			pCompare.Right = right; 

			pCompare.Position = position; 

			return pCompare;
		}

		internal	PnPQryNode between(ref PnPQryNode node, bool isN)
		{
			PnPQryNode	left = null; 
			PnPQryNode	leftComp = null; 
			PnPQryNode	node1 = null; 
			PnPQryNode	rightComp = null;
			PnPQryNode	right = null; 

			int position = m_Lex.cprev;


			// Consumes BETWEEN. The lower bound is read by do_expression, which stops at AND
			// because AND is not an arithmetic operator.
			m_Lex.getsym();
			node1 = do_expression();

			if (m_Lex.symbol != EQryToken.eQryANDSym)
				throw new PnPExpressionException(EQryError.eQryErSynAndBet);

			// x BETWEEN 1 AND 5 becomes And(Geq(x, 1), Leq(x', 5)), where the second comparison
			// gets a clone x' of the left operand.
			leftComp = (PnPQryNode)node.Clone(); 
			left = m_pProductions.makeGeq();
			left.Position = position; 
			((PnPQryGeq)left).Left  = node; 
			((PnPQryGeq)left).Right = node1; 
			node = null; node1 = null; 

			m_Lex.getsym(); 
			position = m_Lex.cprev; 
			node1 = do_expression();

			right = node1; 
			node1 = m_pProductions.makeLeq();
			node1.Position = position;
			((PnPQryLeq)node1).Left = leftComp; 
			((PnPQryLeq)node1).Right = right; 
			right = null; leftComp = null; 

			node = m_pProductions.makeAnd(); 
			((PnPQryAnd)node).Left = left; 
			((PnPQryAnd)node).Right = node1; 
			left = null; node1 = null; 

			// NOT BETWEEN wraps the whole And in a Not here, which is why predicate clears its own
			// flag afterward.
			if (isN)
			{
				right = node;
				node = m_pProductions.makeNot(); 
				((PnPQryNot)node).Child = right; 
			}

			return node; 
		}

		internal	PnPQryNode do_in(ref PnPQryNode lnode)
		{
			PnPQryNode		node = null; 
			int position = m_Lex.cprev;

			m_Lex.getsym();

			if (m_Lex.symbol != EQryToken.eQryLPAREN)
				throw new PnPExpressionException(EQryError.eQryErSynNoLeftPar);

			// x IN (1, 2) becomes In(x, list of 1 and 2); predicate wraps NOT IN in a Not.
			node = valExprList();

			PnPQryIn		pIn = m_pProductions.makeIn(); 
			pIn.Position = position; 
			pIn.Left = lnode; 
			pIn.Right = node;

			return pIn;
		}

		internal	PnPQryNode like(ref PnPQryNode node)
		{
			PnPQryNode	leftc = null; 
			PnPQryNode  rightc = null; 
			int		position = m_Lex.cprev; 

			m_Lex.getsym(); 

			leftc = do_str_expression(); 

			// Without ESCAPE, Escape stays null.
			if (m_Lex.symbol == EQryToken.eQryESCAPESym)
			{
				m_Lex.getsym();
				
				rightc = do_str_expression(); 
			}

			PnPQryLike	pLike = m_pProductions.makeLike();

			pLike.Position = position; 
			pLike.Left = node; 
			pLike.Right = leftc; 
			pLike.Escape = rightc; 

			return (PnPQryNode)pLike;
		}

		//
		// predicate
		//
		internal	PnPQryNode predicate()
		{
			int 			position = m_Lex.cprev; 
			PnPQryNode		node = null;
			bool			isn = false; 

#pragma warning disable 168
			EQryToken		compOp; 
#pragma warning restore 168
			PnPQryNode		left = null; 
			PnPQryNode		ret = null; 

			// Reads the left operand first and then decides by the next token. A NOT here must be
			// followed by IN, BETWEEN or LIKE and only sets a flag; the loop then runs once more
			// and exits on that keyword.
			left = do_expression();

			while (true)
			{
				if (m_Lex.is_compare())
				{
					compOp = m_Lex.symbol;
					m_Lex.getsym();
					node = compare(ref left, compOp);
					break;
				}
				else if (m_Lex.symbol == EQryToken.eQryNOTSym)
				{
					m_Lex.getsym(); 
 					if ((m_Lex.symbol != EQryToken.eQryINSym) && (m_Lex.symbol != EQryToken.eQryBETWEENSym) && (m_Lex.symbol != EQryToken.eQryLIKESym))
						throw new PnPExpressionException(EQryError.eQryErSynWrNot);
					isn = true;
					continue;
				}
				break;
			}


			// IS NULL yields IsNull, and IS NOT NULL gets the Not wrapper below as well. A
			// function call with no operator after it, such as f(x), is accepted as a whole
			// predicate; any other operand without an operator throws eQryErSynCompare.
			if (node == null)
			{
				if (m_Lex.symbol == EQryToken.eQryINSym)
				{
					node = do_in(ref left); 
				}
				else if (m_Lex.symbol == EQryToken.eQryBETWEENSym)
				{
					node = between(ref left, isn);
					isn = false;
				}
				else if (m_Lex.symbol == EQryToken.eQryLIKESym)
				{
					node = like(ref left);
				}
				else if (m_Lex.symbol == EQryToken.eQryISSym)
				{
					m_Lex.getsym(); 
					if (m_Lex.symbol == EQryToken.eQryNOTSym) 
					{ 
						isn = true;
						m_Lex.getsym(); 
					}
					if (m_Lex.symbol == EQryToken.eQryNULLSym)
					{
						node = m_pProductions.makeIsNull(); 
						node.Position = position; 
						((PnPQryIsNull)node).Child = left; 
					}
					else
						throw new PnPExpressionException(EQryError.eQryErSynNull);

					m_Lex.getsym(); 
				}
				else if (left.Type() == EQryNodeType.eQryFunction)
				{
					node = left;
					left = null;
				}
				else 
					throw new PnPExpressionException(EQryError.eQryErSynCompare);
			}
			
			// Applies the NOT read before IN, LIKE or NULL.
			if (isn)
			{
				left = node; 
				node = m_pProductions.makeNot(); 
				node.Position = position;
				((PnPQryNot)node).Child = left; 
				left = null;
			}

			return node;
		}
	

		internal	PnPQryNode boolean_primary()
		{
			PnPQryLex		lpeek = new PnPQryLex(); 
			PnPQryNode		node = null; 
			int				position = 0;

			if (m_Lex.symbol == EQryToken.eQryLPAREN)
			{
				// A '(' may open a nested condition or arithmetic. For (a+1) > 2, the condition
				// attempt reads a+1, finds ')' where an operator must be and throws. The catch
				// restores the lexer, and predicate then parses (a+1) as an operand.
				try
				{
					lpeek.CopyFrom(m_Lex); 
					position = m_Lex.cprev;
					m_Lex.getsym(); 
					node = do_condition(); 
					if (m_Lex.symbol != EQryToken.eQryRPAREN)
						throw new PnPExpressionException(EQryError.eQryErSynUnbalPar);
					m_Lex.getsym();
					return node;
				}
				catch
				{
				}			
				m_Lex.CopyFrom(lpeek); 
			}
			
			return predicate(); 
		}

		internal	PnPQryNode boolean_factor()
		{
			PnPQryNode		node = null; 
			PnPQryNode		node1 = null; 
			bool isn = false; 
			int			position = m_Lex.cprev; 

			// One leading NOT applies to the whole primary and adds a Not node.
			if (m_Lex.symbol == EQryToken.eQryNOTSym)
			{
				isn = true;
				m_Lex.getsym(); 
			}

			node = boolean_primary(); 

			if (isn)
			{
				node1 = node; 
				node = m_pProductions.makeNot();
				node.Position = position; 
				((PnPQryNot)node).Child = node1; 
			}

			return node; 
		}

		internal	PnPQryNode boolean_term()
		{
			PnPQryNode	left = null; 
			PnPQryNode	node = null; 
			PnPQryNode	right = null; 

			int		position = 0; 

			// AND binds tighter than OR because each OR operand is a whole boolean_term: a OR b
			// AND c becomes Or(a, And(b, c)). The AND of a BETWEEN was already consumed by
			// predicate and never reaches this loop.
			left = boolean_factor();
			// Taken once, so every And node of the chain gets the same position.
			position = m_Lex.cprev;

			while (m_Lex.symbol == EQryToken.eQryANDSym)
			{
				node = left; 
				m_Lex.getsym();
				right = boolean_factor();
				
				left = m_pProductions.makeAnd();
				left.Position = position; 
				((PnPQryAnd)left).Left = node; 
				((PnPQryAnd)left).Right = right; 
				node = null; right = null; 
			}

			return left; 
		}

		internal	PnPQryNode do_condition()
		{
			PnPQryNode	left = null; 
			PnPQryNode	node = null; 
			PnPQryNode	right = null; 

			int position = 0;

			left = boolean_term();
			// Taken once, as in boolean_term, so all Or nodes of the chain share it.
			position = m_Lex.cprev;

			// Left-associative: a OR b OR c becomes Or(Or(a, b), c).
			while (m_Lex.symbol == EQryToken.eQryORSym)
			{
				node = left; 
				m_Lex.getsym();
				right = boolean_term();
				
				left = m_pProductions.makeOr();
				left.Position = position; 
				((PnPQryOr)left).Left = node; 
				((PnPQryOr)left).Right = right; 
				node = null; right = null; 
			}

			return left; 
		}
	}
}
