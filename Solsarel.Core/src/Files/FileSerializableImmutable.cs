/*
 * Wraps one value of type T so that it can be serialized to a file, and tracks whether it has
 * unsaved changes. The constructor wires two subscriptions. The first is a published stream of
 * UnsavedChanges exposed as UnsavedChangesObs. The second sets UnsavedChanges to true whenever
 * Immutable changes. Both subscriptions live in one CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Files
{
	public class FileSerializableImmutable<T> : ReactiveObject, IFileSerializableObject, IImmutableSerialized, IDisposable
	{
		public bool UnsavedChanges
		{
			get { return unsavedChanges_; }
			set { this.RaiseAndSetIfChanged(ref unsavedChanges_, value); }
		}

		public string Path
		{
			get { return path_; }
			set { this.RaiseAndSetIfChanged(ref path_, value); }
		}

		public IObservable<bool> UnsavedChangesObs { get; private set; }

		public T Immutable
		{
			get { return immutable_; }
			set { this.RaiseAndSetIfChanged(ref immutable_, value); }
		}

		public object ImmutableObject
		{
			get => (object)Immutable;
			set
			{
				// Values that are not a T are ignored without an error, and so is null, because
				// "null is T" is false. Setting a string when T is int changes nothing.
				if (value is T)
				{
					var val = (T)value;
					Immutable = val;
				}
			}
		}

		public FileSerializableImmutable()
		{
			// StartWith(false) together with DistinctUntilChanged makes late subscribers receive a
			// current value while consecutive duplicates are dropped. Publish seeds the replayed
			// value from the field as it stands at this point.
			var Obs = this.WhenAnyValue(x => x.UnsavedChanges).StartWith(false).
				ObserveOn(Scheduler.Immediate).DistinctUntilChanged().Publish(unsavedChanges_);

			UnsavedChangesObs = Obs;

			// WhenAnyValue also emits the current value on subscription, so this handler runs once
			// right away and a newly built object already reports unsaved changes.
			var immutableChanged = this.WhenAnyValue(x => x.Immutable).
				ObserveOn(Scheduler.Immediate).
				Subscribe(_ =>
				{
					UnsavedChanges = true;
				});

			var cleanup = new CompositeDisposable();
			// Connect starts the published stream. Without it, subscribers to UnsavedChangesObs
			// would see only the seed value.
			cleanup.Add(Obs.Connect());
			cleanup.Add(immutableChanged);

			cleanup_ = cleanup;
		}

		public FileSerializableImmutable(T immutable) : this()
		{
			Immutable = immutable;
		}

		public object GetSerializableObject()
		{
			return Immutable;
		}

		private readonly IDisposable cleanup_;
		private bool disposed_ = false;
		private bool unsavedChanges_;
		private string path_;
		private T immutable_;

		#region IDisposable Support

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed_)
			{
				if (disposing)
				{
					cleanup_.Dispose();
				}

				disposed_ = true;
			}
		}

		#endregion IDisposable Support
	}
}
