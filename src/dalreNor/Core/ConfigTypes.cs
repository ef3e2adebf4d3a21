/*
 * Declares attributes used to tag configuration members. gsIncludeInConfig and gsSecurityField
 * carry no data and can only go on properties or fields. The three display and set attributes each
 * keep one text.
 */
using System;

namespace dalreNor.Core
{
	#region ConfigTypes

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class gsIncludeInConfig : Attribute
	{
		public gsIncludeInConfig (){}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class gsSecurityField : Attribute
	{
		public gsSecurityField (){}
	}

	[AttributeUsage(AttributeTargets.All)]        
	public class gsConfigDisplayName : Attribute
	{
		string Text;

		public gsConfigDisplayName(string Text)
		{
			this.Text = Text;
		}

		/// <summary>
		/// The stored text is read back by converting the attribute to a string. A null text gives
		/// null.
		/// </summary>
		public override string ToString()
		{
			return this.Text;
		}
	}
	[AttributeUsage(AttributeTargets.All)]        
	public class gsConfigSet : Attribute
	{
		string Text;

		public gsConfigSet(string Text)
		{
			this.Text = Text;
		}

		public override string ToString()
		{
			return this.Text;
		}
	}
	[AttributeUsage(AttributeTargets.All)]        
	public class gsDisplayName : Attribute
	{
		string Text;

		public gsDisplayName(string Text)
		{
			this.Text = Text;
		}

		public override string ToString()
		{
			return this.Text;
		}
	}
	#endregion ConfigTypes

}
