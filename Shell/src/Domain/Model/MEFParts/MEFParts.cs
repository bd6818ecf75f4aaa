using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using DeviceFamilyFactoryPartInterface;
using SoftphoneIntegrationPartInterface;

namespace Shell.Domain.Model.MEFParts {
	/// <summary>
	/// Composes the device family factories and the softphone integrations exported by the part
	/// assemblies ("*_Part.dll" and "*Integration.dll") in the application's folder, in the order
	/// of their assembly names.
	/// </summary>
	public class MEFParts : IMEFParts {
		private readonly CompositionContainer container;

		public MEFParts()
			: this(AppDomain.CurrentDomain.BaseDirectory) {
		}

		public MEFParts(string folder) {
			var catalog = new AggregateCatalog();
			foreach (string file in Directory.GetFiles(folder, "*_Part.dll").Concat(Directory.GetFiles(folder, "*Integration.dll")).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)) {
				catalog.Catalogs.Add(new AssemblyCatalog(file));
			}

			this.container = new CompositionContainer(catalog);
			this.DeviceFamilyFactoryParts = this.container.GetExportedValues<IDeviceFamilyFactoryPart>().ToList();
			this.SoftphoneIntegrationParts = this.container.GetExportedValues<ISoftphoneIntegrationPart>().ToList();
		}

		public IEnumerable<ISoftphoneIntegrationPart> SoftphoneIntegrationParts { get; private set; }

		public IEnumerable<IDeviceFamilyFactoryPart> DeviceFamilyFactoryParts { get; private set; }
	}
}
