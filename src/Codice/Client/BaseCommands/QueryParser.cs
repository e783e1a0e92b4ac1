#pragma warning disable 168, 219
#pragma warning disable 162

using System;
using System.Diagnostics;

using Antlr.Runtime;
using IList 		= System.Collections.IList;
using ArrayList 	= System.Collections.ArrayList;

using IDictionary	= System.Collections.IDictionary;
using Hashtable 	= System.Collections.Hashtable;


using System.Collections.Generic;
using System.Collections;

namespace Codice.Client.BaseCommands {
using Codice.CM.Common;
using System;


[System.CodeDom.Compiler.GeneratedCodeAttribute("ANTLR", "3.5.1")]
[System.CLSCompliant(false)]
public class QueryParser : Parser
{
		internal static readonly string[] tokenNames = new string[] {
			"<invalid>", "<EOR>", "<DOWN>", "<UP>", "AND", "BETWEEN", "COLON", "DIGIT", "FIND", "ID", "LIKE", "LONG", "LPAREN", "NL", "NOT", "ON", "OPERATOR", "OR", "REPOSITORIES", "REPOSITORY", "RPAREN", "STRING", "WHERE", "WS"
		};
		public const int EOF=-1;
		public const int AND=4;
		public const int BETWEEN=5;
		public const int COLON=6;
		public const int DIGIT=7;
		public const int FIND=8;
		public const int ID=9;
		public const int LIKE=10;
		public const int LONG=11;
		public const int LPAREN=12;
		public const int NL=13;
		public const int NOT=14;
		public const int ON=15;
		public const int OPERATOR=16;
		public const int OR=17;
		public const int REPOSITORIES=18;
		public const int REPOSITORY=19;
		public const int RPAREN=20;
		public const int STRING=21;
		public const int WHERE=22;
		public const int WS=23;

		private static readonly bool[] decisionCanBacktrack = new bool[0];

		public QueryParser(ITokenStream input)
			: this(input, new RecognizerSharedState()) {
		}

		public string Errors = string.Empty;

		private string RQ(string s) {
			return s.Replace("\"",string.Empty).Replace("'",string.Empty);
		}

		public GenericCondition Combine(
			GenericCondition oc,
			List<GenericCondition> conds,
			List<string> ops)
		{
			if (conds == null || conds.Count == 0)
				return oc;

			Condition result = new Condition();
			result.Conditions.Add(oc);
			result.Conditions.AddRange(conds);
			result.Operators.AddRange(ops);
			return result;
		}
		
		public override void EmitErrorMessage(string msg)
		{
			if (string.IsNullOrEmpty(msg))
				return;

			Errors = Errors + msg + Environment.NewLine;
		}
		
		

		public QueryParser(ITokenStream input, RecognizerSharedState state)
			: base(input, state)
		{

		}


		public override String[] TokenNames {
			get { return QueryParser.tokenNames; }
		}

		public override string GrammarFileName {
			get { return "..\\..\\..\\..\\01plastic\\src\\client\\basecommands\\find\\queryparser\\Query.g"; }
		}
		
		[Conditional("ANTLR_DEBUG")]
		protected virtual void DebugEnterDecision(int decisionNumber)
		{
			DebugEnterDecision(decisionNumber, false);
		}

		[Conditional("ANTLR_TRACE")]
    	protected virtual void OnCreated()
    	{
		}

		[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule(string ruleName,int ruleIndex)
    	{
		}

		[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule(string ruleName,int ruleIndex)
    	{
		}

    	#region Rules

    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_query() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_query() {}

    	// $ANTLR start "query"
    	[GrammarRule("query")]
    	public Query query()
    	{
    		EnterRule_query();
    		EnterRule("query", 1);
    		TraceIn("query", 1);
    		Query retval = null;


    		ArrayList o = default(ArrayList);
    		Query findquery1 = default(Query);


    		try { DebugEnterRule(GrammarFileName, "query");
    		DebugLocation(22, 1);
    		try
    		{
    			DebugEnterAlt(1);
    			{
    			DebugLocation(23, 4);
    			PushFollow(Follow._findquery_in_query65);
    			findquery1 = findquery();
    			PopFollow();

    			retval = findquery1;
    			DebugLocation(24, 3);
    			int alt1 = 2;
    			try { DebugEnterSubRule(1);
    			try { DebugEnterDecision(1);
    			int LA1_0 = input.LA(1);

    			if ((LA1_0 == ON))
    			{
    				alt1 = 1;
    			}
    			} finally { DebugExitDecision(1); }
    			switch (alt1)
    			{
    			case 1:
    				DebugEnterAlt(1);
    				{
    				DebugLocation(24, 6);
    				PushFollow(Follow._onreptosearch_in_query72);
    				o = onreptosearch();
    				PopFollow();


    				}
    				break;

    			}
    			} finally { DebugExitSubRule(1); }

    			DebugLocation(26, 3);
    			Match(input,EOF,Follow._EOF_in_query76); 
    			DebugLocation(27, 3);
    			retval.Repositories = (o==null) ? new System.Collections.ArrayList() : o;

    			}

    		}
    		catch (RecognitionException re)
    		{
    			ReportError(re);
    			Recover(input,re);
    		}
    		finally
    		{
        		TraceOut("query", 1);
        		LeaveRule("query", 1);
        		LeaveRule_query();
            }
            DebugLocation(28, 2);
    		} finally { DebugExitRule(GrammarFileName, "query"); }
        	return retval;

    	}

    	// $ANTLR start "onreptosearch"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_onreptosearch() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_onreptosearch() {}
    	[GrammarRule("onreptosearch")]
    	private ArrayList onreptosearch()
    	{
    		EnterRule_onreptosearch();
    		EnterRule("onreptosearch", 2);
    		TraceIn("onreptosearch", 2);
    		ArrayList result = null;

    		ArrayList r = default(ArrayList);

    		try { DebugEnterRule(GrammarFileName, "onreptosearch");
    		DebugLocation(31, 1);
    		try
    		{
    			DebugEnterAlt(1);
    			{
    			DebugLocation(32, 4);
    			Match(input,ON,Follow._ON_in_onreptosearch106); 
    			DebugLocation(32, 7);
    			PushFollow(Follow._reptosearch_in_onreptosearch110);
    			r = reptosearch();
    			PopFollow();

    			result = r;

    			}

    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("onreptosearch", 2);
    			LeaveRule("onreptosearch", 2);
    			LeaveRule_onreptosearch();
    		}
            DebugLocation(33, 2);
    		} finally { DebugExitRule(GrammarFileName, "onreptosearch"); }
        	return result;

    	}

    	// $ANTLR start "reptosearch"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_reptosearch() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_reptosearch() {}
    	[GrammarRule("reptosearch")]
    	private ArrayList reptosearch()
    	{
    		EnterRule_reptosearch();
    		EnterRule("reptosearch", 3);
    		TraceIn("reptosearch", 3);
    		ArrayList result = new ArrayList();

    		IToken rep = null;
    		IToken otherRep = null;
    		List<string> relatedReps = new List<string>();

    		try { DebugEnterRule(GrammarFileName, "reptosearch");
    		DebugLocation(34, 1);
    		try
    		{
    			int alt3 = 2;
    			try { DebugEnterDecision(4);
    			int LA3_0 = input.LA(1);

    			if ((LA3_0 == REPOSITORY))
    			{
    				alt3 = 1;
    			}
    			else if ((LA3_0 == REPOSITORIES))
    			{
    				alt3 = 2;
    			}
    			else
    			{
    				NoViableAltException nvae = new NoViableAltException("", 4, 0, input, 1);

    				DebugRecognitionException(nvae);
    				throw nvae;
    			}
    			} finally { DebugExitDecision(4); }
    			switch (alt3)
    			{
    			case 1:
    				DebugEnterAlt(1);
    				{
    				DebugLocation(36, 4);
    				Match(input,REPOSITORY,Follow._REPOSITORY_in_reptosearch143); 
    				DebugLocation(36, 18);
    				rep=(IToken)Match(input,STRING,Follow._STRING_in_reptosearch147); 
    				DebugLocation(37, 4);
    				result.Add(RQ((rep!=null?rep.Text:null)));

    				}
    				break;
    			case 2:
    				DebugEnterAlt(2);
    				{
    				DebugLocation(38, 4);
    				Match(input,REPOSITORIES,Follow._REPOSITORIES_in_reptosearch165); 
    				DebugLocation(38, 19);
    				rep=(IToken)Match(input,STRING,Follow._STRING_in_reptosearch169); 
    				DebugLocation(40, 3);
    				int alt2 = 2;
    				try { DebugEnterSubRule(3);
    				try { DebugEnterDecision(3);
    				int LA2_0 = input.LA(1);

    				if ((LA2_0 == COLON))
    				{
    					alt2 = 1;
    				}
    				else if ((LA2_0 == EOF))
    				{
    					alt2 = 2;
    				}
    				else
    				{
    					NoViableAltException nvae = new NoViableAltException("", 3, 0, input, 1);

    					DebugRecognitionException(nvae);
    					throw nvae;
    				}
    				} finally { DebugExitDecision(3); }
    				switch (alt2)
    				{
    				case 1:
    					DebugEnterAlt(1);
    					{
    					DebugLocation(40, 6);
    					int cnt1 = 0;
    					try { DebugEnterSubRule(2);
    					while (true)
    					{
    						int alt1 = 2;
    						try { DebugEnterDecision(2);
    						int LA1_0 = input.LA(1);

    						if ((LA1_0 == COLON))
    						{
    							alt1 = 1;
    						}
    						} finally { DebugExitDecision(2); }

    						if (alt1 != 1)
    						{
    							if (cnt1 >= 1)
    								break;

    							EarlyExitException eee = new EarlyExitException(2, input);
    							DebugRecognitionException(eee);
    							throw eee;
    						}

    						DebugEnterAlt(1);
    						DebugLocation(41, 7);
    						Match(input,COLON,Follow._COLON_in_reptosearch178); 
    						DebugLocation(41, 21);
    						otherRep=(IToken)Match(input,STRING,Follow._STRING_in_reptosearch182); 
    						DebugLocation(42, 7);
    						relatedReps.Add(RQ((otherRep!=null?otherRep.Text:null)));

    						cnt1++;
    					}
    					} finally { DebugExitSubRule(2); }

    					}
    					break;

    				}
    				} finally { DebugExitSubRule(3); }

    				DebugLocation(39, 4);
    				result.Add(RQ((rep!=null?rep.Text:null)));
    				DebugLocation(46, 4);
    				result.AddRange(relatedReps);

    				}
    				break;

    			}
    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("reptosearch", 3);
    			LeaveRule("reptosearch", 3);
    			LeaveRule_reptosearch();
    		}
            DebugLocation(47, 2);
    		} finally { DebugExitRule(GrammarFileName, "reptosearch"); }
        	return result;

    	}

    	// $ANTLR start "findquery"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_findquery() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_findquery() {}
    	[GrammarRule("findquery")]
    	private Query findquery()
    	{
    		EnterRule_findquery();
    		EnterRule("findquery", 4);
    		TraceIn("findquery", 4);
    		Query result = new Query();

    		IToken objectToFind = null;
    		GenericCondition com = default(GenericCondition);

    		try { DebugEnterRule(GrammarFileName, "findquery");
    		DebugLocation(50, 1);
    		try
    		{
    			DebugEnterAlt(1);
    			{
    			DebugLocation(51, 4);
    			Match(input,FIND,Follow._FIND_in_findquery231); 
    			DebugLocation(51, 10);
    			objectToFind=(IToken)Match(input,ID,Follow._ID_in_findquery235); 
    			DebugLocation(52, 3);
    			result.ObjectName = (objectToFind!=null?objectToFind.Text:null);
    			DebugLocation(53, 3);
    			int alt4 = 2;
    			try { DebugEnterSubRule(4);
    			try { DebugEnterDecision(4);
    			int LA4_0 = input.LA(1);

    			if ((LA4_0 == WHERE))
    			{
    				alt4 = 1;
    			}
    			} finally { DebugExitDecision(4); }
    			switch (alt4)
    			{
    			case 1:
    				DebugEnterAlt(1);
    				{
    				DebugLocation(54, 5);
    				Match(input,WHERE,Follow._WHERE_in_findquery240); 
    				DebugLocation(54, 13);
    				PushFollow(Follow._conditions_in_findquery244);
    				com = conditions();
    				PopFollow();

    				DebugLocation(55, 5);
    				result.Conditions = com;

    				}
    				break;

    			}
    			} finally { DebugExitSubRule(4); }


    			}

    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("findquery", 4);
    			LeaveRule("findquery", 4);
    			LeaveRule_findquery();
    		}
            DebugLocation(57, 2);
    		} finally { DebugExitRule(GrammarFileName, "findquery"); }
        	return result;

    	}

    	// $ANTLR start "conditions"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_conditions() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_conditions() {}
    	[GrammarRule("conditions")]
    	private GenericCondition conditions()
    	{
    		EnterRule_conditions();
    		EnterRule("conditions", 5);
    		TraceIn("conditions", 5);
    		GenericCondition result = null;

    		IToken AND1 = null;
    		IToken OR2 = null;
    		GenericCondition c = default(GenericCondition);
    		GenericCondition c2 = default(GenericCondition);


    		    List<GenericCondition> conds = new List<GenericCondition>();
    		    List<string> ops = new List<string>();


    		try { DebugEnterRule(GrammarFileName, "conditions");
    		DebugLocation(59, 1);
    		try
    		{
    			DebugEnterAlt(1);
    			{
    			DebugLocation(63, 6);
    			PushFollow(Follow._condition_in_conditions280);
    			c = condition();
    			PopFollow();

    			DebugLocation(63, 17);
    			try { DebugEnterSubRule(7);
    			while (true)
    			{
    				int alt6 = 2;
    				try { DebugEnterDecision(7);
    				int LA6_0 = input.LA(1);

    				if ((LA6_0 == AND || LA6_0 == OR))
    				{
    					alt6 = 1;
    				}
    				} finally { DebugExitDecision(7); }

    				if (alt6 != 1)
    					break;

    				DebugEnterAlt(1);
    				{
    				DebugLocation(63, 20);
    				int alt5 = 2;
    				try { DebugEnterSubRule(6);
    				try { DebugEnterDecision(6);
    				int LA5_0 = input.LA(1);

    				if ((LA5_0 == AND))
    				{
    					alt5 = 1;
    				}
    				else if ((LA5_0 == OR))
    				{
    					alt5 = 2;
    				}
    				else
    				{
    					NoViableAltException nvae = new NoViableAltException("", 6, 0, input, 1);

    					DebugRecognitionException(nvae);
    					throw nvae;
    				}
    				} finally { DebugExitDecision(6); }
    				switch (alt5)
    				{
    				case 1:
    					DebugEnterAlt(1);
    					{
    					DebugLocation(63, 26);
    					AND1=(IToken)Match(input,AND,Follow._AND_in_conditions292); 
    					DebugLocation(63, 35);
    					ops.Add("AND");

    					}
    					break;
    				case 2:
    					DebugEnterAlt(2);
    					{
    					DebugLocation(63, 56);
    					OR2=(IToken)Match(input,OR,Follow._OR_in_conditions298); 
    					DebugLocation(63, 64);
    					ops.Add("OR");

    					}
    					break;

    				}
    				} finally { DebugExitSubRule(6); }

    				DebugLocation(63, 76);
    				PushFollow(Follow._condition_in_conditions305);
    				c2 = condition();
    				PopFollow();

    				DebugLocation(63, 88);
    				conds.Add(c2);

    				}
    			}
    			} finally { DebugExitSubRule(7); }

    			DebugLocation(64, 4);
    			result = Combine(c, conds, ops);

    			}

    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("conditions", 5);
    			LeaveRule("conditions", 5);
    			LeaveRule_conditions();
    		}
            DebugLocation(65, 2);
    		} finally { DebugExitRule(GrammarFileName, "conditions"); }
        	return result;

    	}

    	// $ANTLR start "condition"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_condition() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_condition() {}
    	[GrammarRule("condition")]
    	private GenericCondition condition()
    	{
    		EnterRule_condition();
    		EnterRule("condition", 6);
    		TraceIn("condition", 6);
    		GenericCondition result = null;

    		IToken NOT3 = null;
    		GenericCondition cp = default(GenericCondition);

    		try { DebugEnterRule(GrammarFileName, "condition");
    		DebugLocation(67, 1);
    		try
    		{
    			DebugEnterAlt(1);
    			{
    			DebugLocation(68, 4);
    			int alt7 = 2;
    			try { DebugEnterSubRule(8);
    			try { DebugEnterDecision(8);
    			int LA7_0 = input.LA(1);

    			if ((LA7_0 == NOT))
    			{
    				alt7 = 1;
    			}
    			} finally { DebugExitDecision(8); }
    			switch (alt7)
    			{
    			case 1:
    				DebugEnterAlt(1);
    				{
    				DebugLocation(68, 8);
    				NOT3=(IToken)Match(input,NOT,Follow._NOT_in_condition340); 

    				}
    				break;

    			}
    			} finally { DebugExitSubRule(8); }

    			DebugLocation(68, 12);
    			PushFollow(Follow._condition_pos_in_condition346);
    			cp = condition_pos();
    			PopFollow();

    			DebugLocation(69, 3);
    			result = cp;
    			DebugLocation(70, 3);
    			if ((NOT3!=null))
    			 {result.IsNegated = true;}

    			}

    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("condition", 6);
    			LeaveRule("condition", 6);
    			LeaveRule_condition();
    		}
            DebugLocation(71, 2);
    		} finally { DebugExitRule(GrammarFileName, "condition"); }
        	return result;

    	}

    	// $ANTLR start "condition_pos"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_condition_pos() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_condition_pos() {}
    	[GrammarRule("condition_pos")]
    	private GenericCondition condition_pos()
    	{
    		EnterRule_condition_pos();
    		EnterRule("condition_pos", 7);
    		TraceIn("condition_pos", 7);
    		GenericCondition result = null;

    		GenericCondition c = default(GenericCondition);
    		Predicate p = default(Predicate);

    		try { DebugEnterRule(GrammarFileName, "condition_pos");
    		DebugLocation(73, 1);
    		try
    		{
    			int alt8 = 2;
    			try { DebugEnterDecision(9);
    			int LA8_0 = input.LA(1);

    			if ((LA8_0 == LPAREN))
    			{
    				alt8 = 1;
    			}
    			else if ((LA8_0 == ID))
    			{
    				alt8 = 2;
    			}
    			else
    			{
    				NoViableAltException nvae = new NoViableAltException("", 9, 0, input, 1);

    				DebugRecognitionException(nvae);
    				throw nvae;
    			}
    			} finally { DebugExitDecision(9); }
    			switch (alt8)
    			{
    			case 1:
    				DebugEnterAlt(1);
    				{
    				DebugLocation(74, 4);
    				Match(input,LPAREN,Follow._LPAREN_in_condition_pos375); 
    				DebugLocation(74, 13);
    				PushFollow(Follow._conditions_in_condition_pos379);
    				c = conditions();
    				PopFollow();

    				DebugLocation(74, 27);
    				Match(input,RPAREN,Follow._RPAREN_in_condition_pos381); 
    				DebugLocation(75, 3);
    				result = c; result.IsParented = true;

    				}
    				break;
    			case 2:
    				DebugEnterAlt(2);
    				{
    				DebugLocation(76, 4);
    				PushFollow(Follow._predicate_in_condition_pos397);
    				p = predicate();
    				PopFollow();

    				DebugLocation(77, 3);
    				result = p;

    				}
    				break;

    			}
    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("condition_pos", 7);
    			LeaveRule("condition_pos", 7);
    			LeaveRule_condition_pos();
    		}
            DebugLocation(79, 2);
    		} finally { DebugExitRule(GrammarFileName, "condition_pos"); }
        	return result;

    	}

    	// $ANTLR start "predicate"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_predicate() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_predicate() {}
    	[GrammarRule("predicate")]
    	private Predicate predicate()
    	{
    		EnterRule_predicate();
    		EnterRule("predicate", 8);
    		TraceIn("predicate", 8);
    		Predicate result = null;

    		IToken field = null;
    		Predicate a = default(Predicate);

    		try { DebugEnterRule(GrammarFileName, "predicate");
    		DebugLocation(105, 1);
    		try
    		{
    			DebugEnterAlt(1);
    			{
    			DebugLocation(106, 9);
    			field=(IToken)Match(input,ID,Follow._ID_in_predicate422); 
    			DebugLocation(106, 13);
    			PushFollow(Follow._predicate_exp_in_predicate426);
    			a = predicate_exp();
    			PopFollow();

    			DebugLocation(107, 3);
    			result = a;
    			DebugLocation(108, 3);
    			result.FieldName = (field!=null?field.Text:null);

    			}

    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("predicate", 8);
    			LeaveRule("predicate", 8);
    			LeaveRule_predicate();
    		}
            DebugLocation(109, 2);
    		} finally { DebugExitRule(GrammarFileName, "predicate"); }
        	return result;

    	}

    	// $ANTLR start "predicate_exp"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_predicate_exp() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_predicate_exp() {}
    	[GrammarRule("predicate_exp")]
    	private Predicate predicate_exp()
    	{
    		EnterRule_predicate_exp();
    		EnterRule("predicate_exp", 9);
    		TraceIn("predicate_exp", 9);
    		Predicate result = null;

    		IToken op = null;
    		object v = default(object);
    		object v3 = default(object);

    		try { DebugEnterRule(GrammarFileName, "predicate_exp");
    		DebugLocation(111, 1);
    		try
    		{
    			int alt9 = 3;
    			try { DebugEnterDecision(10);
    			switch (input.LA(1))
    			{
    			case OPERATOR:
    				{
    				alt9 = 1;
    				}
    				break;
    			case LIKE:
    				{
    				alt9 = 2;
    				}
    				break;
    			case BETWEEN:
    				{
    				alt9 = 3;
    				}
    				break;
    			default:
    				{
    					NoViableAltException nvae = new NoViableAltException("", 10, 0, input, 1);

    					DebugRecognitionException(nvae);
    					throw nvae;
    				}
    			}

    			} finally { DebugExitDecision(10); }
    			switch (alt9)
    			{
    			case 1:
    				DebugEnterAlt(1);
    				{
    				DebugLocation(112, 6);
    				op=(IToken)Match(input,OPERATOR,Follow._OPERATOR_in_predicate_exp457); 
    				DebugLocation(113, 3);
    				PushFollow(Follow._value_in_predicate_exp461);
    				v = value();
    				PopFollow();

    				DebugLocation(114, 3);
    				result = new Predicate((op!=null?op.Text:null), v);

    				}
    				break;
    			case 2:
    				DebugEnterAlt(2);
    				{
    				DebugLocation(116, 4);
    				Match(input,LIKE,Follow._LIKE_in_predicate_exp471); 
    				DebugLocation(116, 9);
    				PushFollow(Follow._value_in_predicate_exp475);
    				v = value();
    				PopFollow();

    				DebugLocation(117, 3);
    				result = new Predicate("like", v);

    				}
    				break;
    			case 3:
    				DebugEnterAlt(3);
    				{
    				DebugLocation(119, 6);
    				Match(input,BETWEEN,Follow._BETWEEN_in_predicate_exp485); 
    				DebugLocation(119, 17);
    				PushFollow(Follow._value_in_predicate_exp489);
    				v = value();
    				PopFollow();

    				DebugLocation(119, 26);
    				Match(input,AND,Follow._AND_in_predicate_exp491); 
    				DebugLocation(119, 30);
    				PushFollow(Follow._value_in_predicate_exp495);
    				v3 = value();
    				PopFollow();

    				DebugLocation(120, 3);
    				result = new Predicate(string.Empty, v, v3);

    				}
    				break;

    			}
    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("predicate_exp", 9);
    			LeaveRule("predicate_exp", 9);
    			LeaveRule_predicate_exp();
    		}
            DebugLocation(121, 2);
    		} finally { DebugExitRule(GrammarFileName, "predicate_exp"); }
        	return result;

    	}

    	// $ANTLR start "value"
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void EnterRule_value() {}
    	[Conditional("ANTLR_TRACE")]
    	protected virtual void LeaveRule_value() {}
    	[GrammarRule("value")]
    	private object value()
    	{
    		EnterRule_value();
    		EnterRule("value", 10);
    		TraceIn("value", 10);
    		object result = null;

    		IToken t = null;
    		IToken t2 = null;

    		try { DebugEnterRule(GrammarFileName, "value");
    		DebugLocation(124, 1);
    		try
    		{
    			int alt10 = 2;
    			try { DebugEnterDecision(11);
    			int LA10_0 = input.LA(1);

    			if ((LA10_0 == STRING))
    			{
    				alt10 = 1;
    			}
    			else if ((LA10_0 == LONG))
    			{
    				alt10 = 2;
    			}
    			else
    			{
    				NoViableAltException nvae = new NoViableAltException("", 11, 0, input, 1);

    				DebugRecognitionException(nvae);
    				throw nvae;
    			}
    			} finally { DebugExitDecision(11); }
    			switch (alt10)
    			{
    			case 1:
    				DebugEnterAlt(1);
    				{
    				DebugLocation(125, 5);
    				t=(IToken)Match(input,STRING,Follow._STRING_in_value522); 
    				DebugLocation(126, 3);
    				result = RQ((t!=null?t.Text:null));

    				}
    				break;
    			case 2:
    				DebugEnterAlt(2);
    				{
    				DebugLocation(127, 6);
    				t2=(IToken)Match(input,LONG,Follow._LONG_in_value534); 
    				DebugLocation(128, 3);
    				result = long.Parse((t2!=null?t2.Text:null));

    				}
    				break;

    			}
    		}
        	catch (RecognitionException ex)
        	{
        	    ReportError(ex);
        	    Recover(input,ex);
        	}
    		finally
    		{
    			TraceOut("value", 10);
    			LeaveRule("value", 10);
    			LeaveRule_value();
    		}
            DebugLocation(129, 2);
    		} finally { DebugExitRule(GrammarFileName, "value"); }
        	return result;

    	}

    	#endregion

    	#region Follow sets
    	private static class Follow {
    		public static readonly BitSet _findquery_in_query65 = new BitSet(new ulong[]{0x0UL});
    		public static readonly BitSet _onreptosearch_in_query72 = new BitSet(new ulong[]{0x0UL});
    		public static readonly BitSet _EOF_in_query76 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _ON_in_onreptosearch106 = new BitSet(new ulong[]{0xc0000UL});
    		public static readonly BitSet _reptosearch_in_onreptosearch110 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _REPOSITORY_in_reptosearch143 = new BitSet(new ulong[]{0x200000UL});
    		public static readonly BitSet _STRING_in_reptosearch147 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _REPOSITORIES_in_reptosearch165 = new BitSet(new ulong[]{0x200000UL});
    		public static readonly BitSet _STRING_in_reptosearch169 = new BitSet(new ulong[]{0x42UL});
    		public static readonly BitSet _COLON_in_reptosearch178 = new BitSet(new ulong[]{0x200000UL});
    		public static readonly BitSet _STRING_in_reptosearch182 = new BitSet(new ulong[]{0x42UL});
    		public static readonly BitSet _FIND_in_findquery231 = new BitSet(new ulong[]{0x200UL});
    		public static readonly BitSet _ID_in_findquery235 = new BitSet(new ulong[]{0x400002UL});
    		public static readonly BitSet _WHERE_in_findquery240 = new BitSet(new ulong[]{0x5200UL});
    		public static readonly BitSet _conditions_in_findquery244 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _condition_in_conditions280 = new BitSet(new ulong[]{0x20012UL});
    		public static readonly BitSet _AND_in_conditions292 = new BitSet(new ulong[]{0x5200UL});
    		public static readonly BitSet _OR_in_conditions298 = new BitSet(new ulong[]{0x5200UL});
    		public static readonly BitSet _condition_in_conditions305 = new BitSet(new ulong[]{0x20012UL});
    		public static readonly BitSet _NOT_in_condition340 = new BitSet(new ulong[]{0x1200UL});
    		public static readonly BitSet _condition_pos_in_condition346 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _LPAREN_in_condition_pos375 = new BitSet(new ulong[]{0x5200UL});
    		public static readonly BitSet _conditions_in_condition_pos379 = new BitSet(new ulong[]{0x100000UL});
    		public static readonly BitSet _RPAREN_in_condition_pos381 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _predicate_in_condition_pos397 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _ID_in_predicate422 = new BitSet(new ulong[]{0x10420UL});
    		public static readonly BitSet _predicate_exp_in_predicate426 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _OPERATOR_in_predicate_exp457 = new BitSet(new ulong[]{0x200800UL});
    		public static readonly BitSet _value_in_predicate_exp461 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _LIKE_in_predicate_exp471 = new BitSet(new ulong[]{0x200800UL});
    		public static readonly BitSet _value_in_predicate_exp475 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _BETWEEN_in_predicate_exp485 = new BitSet(new ulong[]{0x200800UL});
    		public static readonly BitSet _value_in_predicate_exp489 = new BitSet(new ulong[]{0x10UL});
    		public static readonly BitSet _AND_in_predicate_exp491 = new BitSet(new ulong[]{0x200800UL});
    		public static readonly BitSet _value_in_predicate_exp495 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _STRING_in_value522 = new BitSet(new ulong[]{0x2UL});
    		public static readonly BitSet _LONG_in_value534 = new BitSet(new ulong[]{0x2UL});
    	}
    	#endregion Follow sets
}
}
