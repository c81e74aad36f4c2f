/*
 * Wraps four file-backed typed stores behind one disposable object: two record shapes over the
 * component store, plus per-user and profile- or machine-wide settings over the settings store.
 * Lookups by name or string id read every record with ReadAll and compare lowercased strings.
 * Lookups and writes by Guid use the Guid's string form as the key. User settings pass through
 * Protect before writing and Unprotect after reading.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;

namespace JaldaTro
{
	public class QIKdb : IDisposable
	{
		private IQIKDatabase<BRIVETORComponent> componentDB;
		private IQIKDatabase<BRIVETORComponent2> componentDB2;
		private IQIKDatabase<BRIVETORUserSettings> userSettingsDB;
		private IQIKDatabase<BRIVETORSettings> settingsDB;

		public QIKdb(bool readOnly = false)
		{
			componentDB = new FileDb<BRIVETORComponent>(Constants.DBComponents, null);
			// Both component stores open Constants.DBComponents, so BRIVETORComponent and BRIVETORComponent2
			// records share one store.
			componentDB2 = new FileDb<BRIVETORComponent2>(Constants.DBComponents, null);
			settingsDB = new FileDb<BRIVETORSettings>(Constants.DBSettings, null);
			// Opens the same Constants.DBSettings path as settingsDB, so user settings and profile
			// or machine settings share that store.
			userSettingsDB = new FileDb<BRIVETORUserSettings>(Constants.DBSettings, null);
		}

		/// <summary>
		/// The finalizer calls the same Dispose, so the stores' Dispose also runs when the object
		/// is collected without an explicit Dispose.
		/// </summary>
		~QIKdb()
		{
			Dispose();
		}

		public void Dispose()
		{
			componentDB?.Dispose();
			componentDB2?.Dispose();
			settingsDB?.Dispose();
			userSettingsDB?.Dispose();
		}

		#region Components

		public BRIVETORComponent? GetComponent(string component)
		{
			// Matches the argument against either the Guid string or the name, ignoring case, so
			// "abc" finds a record named "ABC". The first match in ReadAll order wins, and null
			// means no match.
			return componentDB.ReadAll().Where(c => (c.ComponentID.ToString().ToLower() == component.ToLower() || c.ComponentName?.ToLower() == component.ToLower())).FirstOrDefault();
		}
		
		public BRIVETORComponent2? GetComponent2(string component)
		{
			return componentDB2.ReadAll().Where(c => (c.ComponentID.ToString().ToLower() == component.ToLower() || c.ComponentName?.ToLower() == component.ToLower())).FirstOrDefault();
		}

		public BRIVETORComponent? GetComponent(Guid componentGuid)
		{
			// The key is the Guid's string form, the same key SaveComponent writes under.
			return componentDB.Read(componentGuid.ToString(),false);
		}

		public List<BRIVETORComponent> GetComponents()
		{
			return componentDB.ReadAll().ToList();
		}
		
		public List<BRIVETORComponent2> GetComponents2()
		{
			return componentDB2.ReadAll().ToList();
		}

		public List<BRIVETORComponent> GetProductComponents(string product)
		{
			return componentDB.ReadAll().Where(c => (c.ProductName.ToLower() == product.ToLower() || c.ProductID.ToString().ToLower() == product.ToLower())).ToList();
		}

		public List<BRIVETORComponent> GetProductComponents(Guid productGuid)
		{
			return componentDB.ReadAll().Where(c => c.ProductID == productGuid).ToList();
		}

		public bool SaveComponent(BRIVETORComponent component)
		{
			return componentDB.Write(component.ComponentID.ToString(), component, false);
		}

		public bool SaveComponent(BRIVETORComponent2 component)
		{
			return componentDB2.Write(component.ComponentID.ToString(), component, false);
		}

		public void DeleteComponent(Guid componentGuid)
		{
			// Unlike the other overloads, this one discards the result of Delete.
			componentDB.Delete(componentGuid.ToString());
		}

		public bool DeleteComponent(string componentId)
		{
			return componentDB.Delete(componentId);
		}

		public bool DeleteComponent(BRIVETORComponent component)
		{
			return componentDB.Delete(component.ComponentID.ToString());
		}

		public bool DeleteComponent(BRIVETORComponent2 component)
		{
			return componentDB2.Delete(component.ComponentID.ToString());
		}

		#endregion Components

		#region Settings
		public BRIVETORUserSettings? GetUserSettings(string key)
		{
			// The null-conditional call leaves a missing entry as null. Otherwise Unprotect is
			// applied to the object that is returned.
			var settings = userSettingsDB.Read(key, false);
			settings?.Unprotect();
			return settings;
		}

		public bool SaveUserSettings(string key, BRIVETORUserSettings settings)
		{
			// The protected result is what gets stored, which is why GetUserSettings must
			// Unprotect after reading.
			var protectedSettings = settings.Protect();
			return userSettingsDB.Write(key, protectedSettings, false);
		}

		public bool DeleteUserSettings(string key)
		{
			return userSettingsDB.Delete(key);
		}

		public BRIVETORSettings? GetSettings(BRIVETORSettingsType type)
		{
			// CurrentProfile is keyed by the OS user name and every other type by the machine
			// name. Two users on one machine therefore have separate profile entries but share one
			// machine entry.
			var key = type == BRIVETORSettingsType.CurrentProfile ? OSEnvironment.UserName : Environment.MachineName;
			return settingsDB.Read(key, false);
		}

		public bool SaveSettings(BRIVETORSettings settings, BRIVETORSettingsType type)
		{
			var key = type == BRIVETORSettingsType.CurrentProfile ? OSEnvironment.UserName : Environment.MachineName;
			return settingsDB.Write(key, settings, false);
		}

		public bool DeleteSettings(BRIVETORSettingsType type)
		{
			var key = type == BRIVETORSettingsType.CurrentProfile ? OSEnvironment.UserName : Environment.MachineName;
			return settingsDB.Delete(key);
		}
		
		#endregion Settings

	}

}
