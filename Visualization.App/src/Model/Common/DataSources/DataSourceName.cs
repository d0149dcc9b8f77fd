/*
 * Keeps a data source's fixed id with a default and a custom label, and exposes Name as the custom
 * label when it is non-empty, else the default. Setting either label recomputes Name, and each
 * property raises PropertyChanged only when its value really changes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.ComponentModel;

using Visualization.App.Annotations;

namespace Visualization.App.Model.Common.DataSources
{
	internal sealed class DataSourceName : INotifyPropertyChanged
	{
		string _defaultName;
		string _customName;

		/// <summary>
		/// Starts empty so Name never returns null.
		/// </summary>
		string _name			= string.Empty;


		public DataSourceName(string sourceId, string defaultName, string customName = null)
		{
			// Only the id is required; null labels are stored as empty strings.
			SourceId		= sourceId ?? throw new ArgumentNullException(nameof(sourceId));

			DefaultName		= defaultName ?? string.Empty;
			// DefaultName is set first, while _customName is still null, so ("a", "Temp") gives
			// Name "Temp".
			CustomName		= customName ?? string.Empty;
		}


		public 		string 								SourceId		{ get; }

		public 		string 								DefaultName
		{
			get									{ return _defaultName; }
			set
			{
				// Null and empty compare equal here, so assigning null over "" raises no event.
				if ( (value ?? string.Empty) == _defaultName )
					return;

				_defaultName							= value ?? string.Empty;							OnPropertyChanged(nameof(DefaultName));
				Name									= !string.IsNullOrEmpty(_customName)	? _customName	: _defaultName;
			}
		}

		public 		string 								CustomName
		{
			get									{ return _customName; }
			set
			{
				if ( (value ?? string.Empty) == _customName )
					return;

				_customName								= value ?? string.Empty;						OnPropertyChanged(nameof(CustomName));
				// Clearing the custom label, e.g. "Mine" to null, makes Name fall back to
				// DefaultName.
				Name									= !string.IsNullOrEmpty(_customName)	? _customName	: DefaultName;
			}
		}

		public 		string 								Name
		{
			get									{ return _name; }
			private set
			{
				if ( (value ?? string.Empty) == _name )
					return;

				_name									= value ?? string.Empty;						OnPropertyChanged(nameof(Name));
			}
		}


		public event PropertyChangedEventHandler				PropertyChanged;


		[NotifyPropertyChangedInvocator]
		void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		public override string ToString()
		{
			// Returns the effective label, never null.
			return Name;
		}
	}
}
