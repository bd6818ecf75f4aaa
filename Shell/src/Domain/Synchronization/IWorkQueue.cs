/*
 * Declares a work queue that accepts actions and can be started and stopped.
 */
using System;

namespace Shell.Domain.Synchronization {
	public interface IWorkQueue {
		void Start();
		void Stop();
		void AddWork(Action action);
	}
}
