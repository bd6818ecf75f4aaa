/*
 * Exposes features keyed by Type, plus plugin add and remove operations.
 */
using System;
using System.Collections.Generic;

namespace Shell.Domain.Model.FeatureService {
	public interface IFeatureService {
		Dictionary<Type, IFeature> Features { get; }
		void AddDevicePlugin(object plugin);
		void RemoveDevicePlugin(object plugin);
	}
}
