/*
 * Expands bracketed placeholders in a template string. Parse copies the literal text, resolves
 * each bracketed name and appends the resolved value with whitespace trimmed. Names are tried
 * against built-in date and time fields first, then against the ResolveVariable event. The date
 * and time fields all come from one clock reading taken at the start of each parse. The resolved
 * variables and the distinct unresolved names from the latest Parse are exposed as read-only
 * collections.
 */
using System.Text;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace Privitix.Text
{
	public class TemplateParser
	{
		public delegate TemplateVariable ResolveVariableHandle(TemplateParser parser,string strVariable);
		public event ResolveVariableHandle ResolveVariable;
		/// <summary>
		/// Starting with an empty handler lets OnBeginParse raise the event without a null check.
		/// </summary>
		public event EventHandler<TemplateParserEventArgs> BeginParse = delegate(object a,TemplateParserEventArgs b) {} ;
		public string Parse(string strTemplate)
		{
			if(strTemplate==null)
				throw new ArgumentException("Template may not be null");
			OnBeginParse(strTemplate);
			m_lstResolvedVariables.Clear();
			m_lstUnresolvedVariables.Clear();
			StringBuilder sb=new StringBuilder();
			// A placeholder runs from '[' to a ']' with no '[' between, so brackets cannot nest:
			// in "[a[b]" only "[b]" matches and "[a" stays as text.
			Match m=Regex.Match(strTemplate,@"\[[^\[]*\]");
			int iLastSubStrAdded=0;
			while(m.Success)
			{
				if(iLastSubStrAdded!=m.Index)
				{
					string s=strTemplate.Substring(iLastSubStrAdded,m.Index-iLastSubStrAdded);
					sb.Append(s);
				}
				iLastSubStrAdded=m.Index+m.Length;
				string strVariable=m.Value;
				// An empty "[]" is dropped from the output and recorded nowhere.
				if(strVariable.Length>2)//make sure there is any name at all
				{
					strVariable=strVariable.Substring(1,strVariable.Length-2);
					TemplateVariable tVar=OnResolveVariable(this,strVariable);
					if(tVar!=null)
					{
						sb.Append(tVar.Value.Trim());
						if(!m_lstResolvedVariables.Contains(tVar))
							m_lstResolvedVariables.Add(tVar);
					}
					else
					{
						// An unresolved placeholder vanishes from the output, and its name is
						// listed once however often it appears.
						if(!m_lstUnresolvedVariables.Contains(strVariable))
							m_lstUnresolvedVariables.Add(strVariable);
					}
				}
				m=m.NextMatch();
			}
			// Appends the text after the last placeholder, or the whole template when none
			// matched.
			sb.Append(strTemplate.Substring(iLastSubStrAdded));
			return sb.ToString();
		}
		protected virtual TemplateVariable OnResolveVariable(TemplateParser sender,string strVariable)
		{
			// Built-in names win, so a handler cannot replace "d", "M" and the rest; with several
			// handlers, the last one's return value is used.
			TemplateVariable tVariable=ResolveDateOrTimeVariable(sender,strVariable);
			if(tVariable==null && ResolveVariable!=null)
				tVariable=ResolveVariable(sender,strVariable);
			return tVariable;
		}
		protected virtual TemplateVariable ResolveDateOrTimeVariable(TemplateParser sender,string strName)
		{
			TemplateVariable tResult=null;
			switch(strName)
			{
				case "d":
					tResult=new TemplateVariable(strName,m_currentTime.Day.ToString(),typeof(int));
					break;
				case "M":
					tResult=new TemplateVariable(strName,m_currentTime.Month.ToString(),typeof(int));
					break;
				case "yy":
					// Not padded: a year ending in 05 gives "5".
					tResult=new TemplateVariable(strName,(m_currentTime.Year%100).ToString(),typeof(int));
					break;
				case "yyyy":
					tResult=new TemplateVariable(strName,(m_currentTime.Year).ToString(),typeof(int));
					break;
				case "h":
					// Hour 15 gives 3; hours 12 and 0 give 12. No value here is zero-padded.
					tResult=new TemplateVariable(strName,((m_currentTime.Hour+11)%12+1).ToString(),typeof(int));
					break;
				case "H":
					tResult=new TemplateVariable(strName,(m_currentTime.Hour).ToString(),typeof(int));
					break;
				case "m":
					tResult=new TemplateVariable(strName,(m_currentTime.Minute).ToString(),typeof(int));
					break;
				case "s":
					tResult=new TemplateVariable(strName,(m_currentTime.Second).ToString(),typeof(int));
					break;
				case "AP":
				{
					string r=String.Format(new Privitix.Template.DateTimeFormatter(),"{0:" + strName +"}",m_currentTime);
					// An empty formatter result leaves the name unresolved.
					if(r.Length>0)
						tResult=new TemplateVariable(strName,r,typeof(string));
					break;
				}
				default:
				{
					break;
				}
			}
			return tResult;
		}
		List<TemplateVariable> m_lstResolvedVariables=new List<TemplateVariable>();
		List<string> m_lstUnresolvedVariables=new List<string>();
		protected virtual void OnBeginParse(string strTemplate)
		{
			// One reading per parse keeps every field of a template consistent; an override
			// skipping this base call keeps the stale reading.
			m_currentTime=DateTime.Now;
			BeginParse(this,new TemplateParserEventArgs(strTemplate));
		}
		public ReadOnlyCollection<TemplateVariable> ResolvedVariables
		{
			get
			{
				// The wrapper views the live list, so a later Parse changes what an earlier caller
				// holds.
				return m_lstResolvedVariables.AsReadOnly();
			}
		}
		public ReadOnlyCollection<string> UnresolvedVariables
		{
			get
			{
				return m_lstUnresolvedVariables.AsReadOnly();
			}
		}
		private DateTime m_currentTime=DateTime.Now;
	}
}
