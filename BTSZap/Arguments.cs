using System;
using System.Collections.Specialized;
using System.Globalization;
using System.ComponentModel;
using System.Reflection;
using System.Text;


namespace BTSZap
{
	/// <summary>
	/// Processing of command line arguments and configuration data
	/// </summary>
	internal class Arguments
	{
		private static Arguments _arguments;
		/// <summary>
		/// Retract sargument from command line arguments
		/// </summary>
		/// <param name="args">arguments</param>
		/// <returns>StringDictionary containing argumets</returns>
		private StringDictionary GetArguments(string[] args)
		{
			StringDictionary rc = new StringDictionary();
			if (args == null) return rc;
			foreach(string p in args)
			{
                // Splits only at the first ':' or '=', so a value may itself contain them:
                // "BackupMSIFile:C:\b.msi" gives key "BackupMSIFile" and value "C:\b.msi".
                string[] a=p.Split(new char[] { ':', '=' }, 2);
                // An argument with no separator, or one given twice in any letter case, marks the
                // run as failed and stops parsing; the pairs read so far are still returned and applied.
                if( a.Length != 2 || rc.ContainsKey(a[0].ToUpper()) )
                {
                    Error = true;
                    ErrorReason = string.Format(Properties.Resources.errUnknownArg, p);
                    break;
                }
				// The culture is switched while parsing, so the error texts produced later (type
				// parse and required parameter) come out in the chosen language.
				if ( a[0].ToUpper() == "LANGUAGE" ) 
					SwitchToLanguage(a[1]); // ensure to switch to the right lanugage before
												// 'loading' all parameters. 
				rc.Add(a[0].ToUpper(), a[1]);
			}
			return rc;
		}


		/// <summary>
		/// Switch to a given language
		/// </summary>
		/// <param name="p">Specified laguange</param>
		void SwitchToLanguage(string p)
		{
			// An unknown culture name is an argument error; the current language stays.
			try
			{
				Properties.Resources.Culture = new CultureInfo(p.ToLower());
			}
			catch (CultureNotFoundException)
			{
				Error = true;
				ErrorReason = string.Format(Properties.Resources.errParseType, "LANGUAGE", typeof(CultureInfo).Name, p);
			}
		}

		/// <summary>
		/// Set every browsable property from the dictionary, or from its default value when missing
		/// </summary>
		/// <param name="arguments">arguments keyed by upper case property name</param>
		private void InitFromDictionnary(StringDictionary arguments)
		{
			// Static and instance properties are both listed, so Current, Error and ErrorReason
			// must stay Browsable(false); otherwise they would be read as arguments.
			PropertyInfo[] p = GetType().GetProperties();
			foreach (PropertyInfo pi in p)
			{
				BrowsableAttribute browsable = PropertyInfoHelper.GetFirstAttribute<BrowsableAttribute>(pi);
				// A property with no BrowsableAttribute counts as an argument.
				if (browsable == null || browsable.Browsable)
				{
					DefaultValueAttribute defaultValue = PropertyInfoHelper.GetFirstAttribute<DefaultValueAttribute>(pi);
					DescriptionAttribute desc = PropertyInfoHelper.GetFirstAttribute<DescriptionAttribute>(pi);
					// Get description from resource
					string description = Properties.Resources.ResourceManager.GetString(pi.Name, Properties.Resources.Culture);
					if (description == null) description = desc == null ? string.Empty : desc.Description;
					// These widths are only gathered here, and GetConfigurationDescription uses
					// them to align its columns.
					_MaxArgumentNameLength = Math.Max(_MaxArgumentNameLength, pi.Name.Length);
					_MaxTypeNameLength = Math.Max(_MaxTypeNameLength, pi.PropertyType.Name.Length);
					string key = pi.Name.ToUpper();
					if (arguments.ContainsKey(key))
					{
						try
						{
							// Convert.ChangeType parses with the current culture: "true"/"false"
							// for bool, digits for int. On failure only the last ErrorReason is
							// kept, and the remaining properties are still processed.
							pi.SetValue(this, Convert.ChangeType(arguments[key], pi.PropertyType), null);
						}
						catch
						{
							Error = true;
							ErrorReason = string.Format(Properties.Resources.errParseType, key, pi.PropertyType.Name, arguments[key]);
						}
					}
					else if (defaultValue != null)
						pi.SetValue(this, defaultValue.Value, null);
					else
					{
						// The loop goes on after a missing parameter, so a later error can
						// overwrite this reason.
						Error = true;
						ErrorReason = string.Format(Properties.Resources.errRequiredParam, pi.Name, description);
					}
				}
			}
		}

        /// <summary>
        /// Starting at 1 keeps the format "{0,-N}" valid even when no argument property exists.
        /// </summary>
        int _MaxArgumentNameLength = 1;
        int _MaxTypeNameLength = 1;
		
		/// <summary>
		/// Create an argument object from command line arguments .
		/// </summary>
		/// <param name="args"></param>
		private Arguments(string[] args)
		{
			StringDictionary arguments=GetArguments(args);
			InitFromDictionnary(arguments);
		}

        /// <summary>
        /// Create an arguments object from StringDictionary. For use with App config
        /// </summary>
        /// <param name="arguments"></param>
        private Arguments(StringDictionary arguments)
        {
            InitFromDictionnary(arguments);
        }

        /// <summary>
        /// Initialize a static  arguments object instance. Please use Current after this.
        /// </summary>
        /// <param name="args">arguments from command line</param>
        public static void Init(string[] args)
        {
           
            // Current stays null until one of the Init overloads has run, and Log reads it on
            // every call.
            _arguments = new Arguments(args);
        }

        /// <summary>
        /// Initialize a static  arguments object instance. Please use Current after this.
        /// </summary>
        /// <param name="args">arguments from string dictionary</param>
        public static void Init(StringDictionary arguments)
        {
            _arguments = new Arguments(arguments);
        }

		/// <summary>
		/// Get the current configuration
		/// </summary>
		[Browsable(false)]
		public static Arguments Current { get { return _arguments; } }

		

		/// <summary>
		/// Get the argument description (with default values)
		/// </summary>
		/// <returns>The Description</returns>
		public static string GetArgumentsDescrition()
		{                         
			PropertyInfo [] p=typeof(Arguments).GetProperties();

			StringBuilder rc=new StringBuilder();
			rc.AppendLine(Properties.Resources.msgParamUsage);
			rc.AppendLine("------------------");
			rc.AppendLine();
			foreach (PropertyInfo pi in p )
			{
				BrowsableAttribute browsable=PropertyInfoHelper.GetFirstAttribute<BrowsableAttribute>(pi);
				if (browsable==null || browsable.Browsable)
				{
                    DefaultValueAttribute defaultValue = PropertyInfoHelper.GetFirstAttribute<DefaultValueAttribute>(pi);
					DescriptionAttribute desc=PropertyInfoHelper.GetFirstAttribute<DescriptionAttribute>(pi);
					// Get description from resource
					string description=Properties.Resources.ResourceManager.GetString(pi.Name,Properties.Resources.Culture);
					if ( description==null ) description=desc==null?string.Empty:desc.Description;
					//
					if(defaultValue!=null && defaultValue.Value!=null)
						rc.AppendLine(string.Format(" [{0}:{1}] Default={2}",pi.Name,pi.PropertyType.Name,defaultValue.Value));
					else
						rc.AppendLine(string.Format(" {0}:{1}",pi.Name, pi.PropertyType.Name));
					if (description!=string.Empty)
					{
						rc.Append("   ");
						rc.AppendLine(description);
					}
					rc.AppendLine();
				}
			}
			return rc.ToString();
		}

		/// <summary>
		/// Get current configuration description
		/// </summary>
		/// <returns></returns>
		public string GetConfigurationDescription()
		{                         
			PropertyInfo [] p=typeof(Arguments).GetProperties();

			StringBuilder rc=new StringBuilder();
			rc.AppendLine(Properties.Resources.msgParamRun);
			rc.AppendLine("-------------------");
			rc.AppendLine();
            foreach (PropertyInfo pi in p)
            {
                BrowsableAttribute browsable = PropertyInfoHelper.GetFirstAttribute<BrowsableAttribute>(pi);
                if (browsable == null || browsable.Browsable)
                {
                    // The padding width comes from the longest argument name:
                    // "RestartHostInstances" is 20 characters, so the format is "{0,-20} : {1}".
                    rc.AppendFormat("{0,-" + _MaxArgumentNameLength.ToString() + "} : {1}\n", pi.Name, pi.GetValue(this, null));
                }
            }
			return rc.ToString();
		}

		/// <summary>
		/// ERROR management
		/// </summary>
		[Browsable(false)]
		public bool Error{get;set;}
		[Browsable(false)]
		public string ErrorReason{get;set;}
        
        
        [DefaultValue(null)]
        [Description("Language code : EN = english, FR= French,...")]
        public string Language { get; set; }

        /// <summary>
        /// This is the only argument without a DefaultValue, so it is required.
        /// </summary>
        [Description("Name of the BizTalk application to UnInstall")]
        public string ApplicationName{get;set;}

        [Description("If enabled, try to auto detect SQL Server and Management Database")]
        [DefaultValue(true)]
        public bool AutoDetectConfig { get; set; }

        [Description("!Name the database server instance hosting BizTalk management Db")]
		[DefaultValue(".")]
		public string DatabaseServer{get;set;}

		[DefaultValue("BiztalkMgmtDb")]
		[Description("Name of the management DB")]
		public string ManagementDatabase{get;set;}
        
        [DefaultValue(false)]
		[Description("Try to Un-GAC assemblies on all Biztalk Server")]
		public bool UnGAC{get;set;}
        
        [DefaultValue(true)]
        [Description("Enable restarting host instances after removing application")]
		public bool RestartHostInstances{get;set;}
        
        [DefaultValue(true)]
        [Description("Do a full stop before removing. I.E. Kill running instances")]
		public bool FullStop{get;set;}
    
        [DefaultValue(false)]
        [Description("Disable confirmation")]
        public bool NoConfirmation { get; set; }
        
        [Description("Information Level")]
        [DefaultValue(2)]
        public int InfoLevel { get; set; }
        
        [Description("Name of the MSI for backup")]
        [DefaultValue(null)]
        public string BackupMSIFile { get; set; }

        [Description("The MSI to desinstall")]
        [DefaultValue(null)]
        public string MSI { get; set; }

        [Description("if true, halt on critical errors. Otherwise try to continue")]
        [DefaultValue(true)]
        public bool HaltOnError { get; set; }
        
        
	}

    
}
