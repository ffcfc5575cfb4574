/*
 * Holds an immutable rule that adds or removes a named page module, or clears all modules.
 * Instances come only from the three static factory methods, because the constructor is protected.
 */
namespace Mediachase.WebSaltatoryControl
{
	using System;

	/// <summary>
	/// Encapsulates a rule that adds, removes or clears a page module.
	/// </summary>
	public class PageModuleRule
	{
		private PageModuleRuleType _ruleType;
		private string _moduleName = String.Empty;

		protected PageModuleRule (PageModuleRuleType type, string moduleName)
		{
			_ruleType = type;
			_moduleName = moduleName;
		}

		public static PageModuleRule CreateAddRule (string moduleName)
		{
			return new PageModuleRule (PageModuleRuleType.Add, moduleName);
		}
		public static PageModuleRule CreateRemoveRule (string moduleName)
		{
			return new PageModuleRule (PageModuleRuleType.Remove, moduleName);
		}
		public static PageModuleRule CreateClearRule ()
		{
			// A clear rule names no module, so its ModuleName is the empty string.
			return new PageModuleRule (PageModuleRuleType.Clear, String.Empty);
		}

		public PageModuleRuleType RuleType
		{
			get {return _ruleType;}
		}

		public string ModuleName
		{
			get { return _moduleName; }
		}
	}
}
