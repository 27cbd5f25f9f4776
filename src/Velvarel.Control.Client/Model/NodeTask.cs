using System;
using System.Collections.Generic;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model {
	/// <summary>
	/// Represents work for the node to do once it comes online.
	/// 
	/// Each task is identified by a type value.
	/// A task has other task-type-specific values.
	/// 
	/// Each of those is identified by a field ID.
	/// </summary>
	[ModelSerializable]
	public class NodeTask {
		/// <summary>
		/// The specific type of task.
		/// </summary>
		public enum SubType : byte {
			/// <summary>
			/// Contact another node to check blocks.  Sweep completion requires task periodically.
			/// </summary>
			Bcheck = 1,

			/// <summary>
			/// Change a bunch of settings on the node.  Rate limits, resource throttling, etc.
			/// </summary>
			AdjustSettings = 2,

			/// <summary>
			/// Assert that the block catalog and affected restores are in a state of recovery.
			/// </summary>
			Recovery = 3
		}

		/// <summary>
		/// Enumeration of field IDs.
		/// </summary>
		public enum TaskFieldId {
			// Multiple specifications within multiple sub-types do share meaning if and only
			// if they have the same value identifiers.  This drastically shrinks the code
			// necessary relative to symmetric specification with the sub-types.

			/// <summary>
			/// The task type, represented by <see cref="NodeTask.SubType"/>.
			/// </summary>
			TaskType = 1,

			/// <summary>
			/// The target of a bcheck task.
			/// </summary>
			BcheckTarget = 3,

			/// <summary>
			/// The node conducting the bcheck task.
			/// </summary>
			BcheckTester = 4,

			/// <summary>
			/// [Deprecated] Use <see cref="BcheckBlockId"/> instead.  The block to lookup.
			/// </summary>
			BcheckLegacyBlockId = 16,

			/// <summary>
			/// The fragment to lookup within the block.
			/// </summary>
			BcheckFragmentNumber = 17,

			/// <summary>
			/// The fragment hash as an array of bytes.
			/// </summary>
			BcheckFragmentId = 5,

			/// <summary>
			/// The time the bcheck task exceeds to no longer be valid.
			/// </summary>
			BcheckTimestamp = 6,

			/// <summary>
			/// Upload bytes per second rate limit.
			/// </summary>
			SettingsUploadRate = 7,

			/// <summary>
			/// Download bytes per second rate limit.
			/// </summary>
			SettingsDownloadRate = 8,

			/// <summary>
			/// Max upload instantaneously available token bucket.
			/// </summary>
			SettingsUploadBurst = 9,

			/// <summary>
			/// Max download instantaneously available token bucket.
			/// </summary>
			SettingsDownloadBurst = 10,

			/// <summary>
			/// Max queue item limit.
			/// </summary>
			SettingsQueueLimit = 12,

			/// <summary>
			/// Max file queue item processing.
			/// </summary>
			SettingsConcurrentLimit = 11,

			/// <summary>
			/// Seeks per second throttle.
			/// </summary>
			SettingsDiskThrottle = 13,

			/// <summary>
			/// Max number of messages to send to confirmer per batch.
			/// </summary>
			SettingsConfirmBatchLimit = 15,

			/// <summary>
			/// Max seconds to wait before batching confirmer calls.
			/// </summary>
			SettingsConfirmBackoffLimit = 14,

			/// <summary>
			/// Definite 64-bit block identifier.
			/// </summary>
			BcheckBlockId = 19,

			/// <summary>
			/// Task is required for full system performance but again may cause resource stress.
			/// </summary>
			RecoveryRequired = 18
		}

		/// <summary>
		/// Delegate method signature for reading individual specification values from within a Node Task.
		/// </summary>
		/// <param name="bag">The data bag to populate as part of building a specification for a Node Task.</param>
		/// <param name="reader">The reader with which to access serialized data bytes.</param>
		/// <param name="fieldId">The type of data to expect when reading.</param>
		/// <param name="field">Reader metadata for the specific field to read.</param>
		private delegate bool FieldReader(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field);

		/// <summary>
		/// Holder for parsed values from ModelReader.
		/// </summary>
		/// <remarks>
		/// The ModelReader API is token-based and forces most callers to read
		/// serialized data into some local concrete type.  This class acts as
		/// a bag for those values so that the parser ends up less coupled.
		/// </remarks>
		public class ValueBag {
			public ValueBag() {
				SubTypeValues = new Dictionary<TaskFieldId, SubType>();
				ByteValues = new Dictionary<TaskFieldId, byte>();
				OverlayValues = new Dictionary<TaskFieldId, OverlayId>();
				OverlayEndPointValues = new Dictionary<TaskFieldId, OverlayEndPoint>();
				Int64Values = new Dictionary<TaskFieldId, long>();
				UInt64Values = new Dictionary<TaskFieldId, ulong>();
				DateTimeValues = new Dictionary<TaskFieldId, DateTime>();
				ByteArrayValues = new Dictionary<TaskFieldId, byte[]>();
			}

			/// <summary>
			/// Each field ID goes into exactly one dictionary, the one picked by its reader in
			/// fieldReaders. Create methods must look it up in that same dictionary.
			/// </summary>
			public Dictionary<TaskFieldId, SubType> SubTypeValues { get; private set; }
			public Dictionary<TaskFieldId, byte> ByteValues { get; private set; }
			public Dictionary<TaskFieldId, OverlayId> OverlayValues { get; private set; }
			public Dictionary<TaskFieldId, OverlayEndPoint> OverlayEndPointValues { get; private set; }
			public Dictionary<TaskFieldId, UInt64> UInt64Values { get; private set; }
			public Dictionary<TaskFieldId, byte[]> ByteArrayValues { get; private set; }
			public Dictionary<TaskFieldId, Int64> Int64Values { get; private set; }
			public Dictionary<TaskFieldId, DateTime> DateTimeValues { get; private set; }

			/// <summary>
			/// Each reader returns false and consumes nothing when the wire type differs, leaving
			/// the skip to the caller. The byte is cast without a range check, so a value outside
			/// SubType is stored as is.
			/// </summary>
			public static bool ReadSubType(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.Byte) {
					SubType type = (SubType)reader.ReadByte();
					bag.SubTypeValues.Add(fieldId, type);
					return true;
				}
				return false;
			}

			public static bool ReadByte(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.Byte) {
					byte value = reader.ReadByte();
					bag.ByteValues.Add(fieldId, value);
					return true;
				}
				return false;
			}

			public static bool ReadOverlay(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.Struct) {
					OverlayId value = new OverlayId();
					value.Read(reader);
					bag.OverlayValues.Add(fieldId, value);
					return true;
				}
				return false;
			}

			public static bool ReadOverlayEndPoint(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.Struct) {
					OverlayEndPoint value = new OverlayEndPoint();
					value.Read(reader);
					bag.OverlayEndPointValues.Add(fieldId, value);
					return true;
				}
				return false;
			}

			public static bool ReadByteArray(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.ByteArray) {
					byte[] value = reader.ReadBytes();
					bag.ByteArrayValues.Add(fieldId, value);
					return true;
				}
				return false;
			}

			public static bool ReadUInt64(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.UInt64) {
					UInt64 value = reader.ReadUInt64();
					bag.UInt64Values.Add(fieldId, value);
					return true;
				}
				return false;
			}

			public static bool ReadInt64(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.Int64) {
					Int64 value = reader.ReadInt64();
					bag.Int64Values.Add(fieldId, value);
					return true;
				}
				return false;
			}

			public static bool ReadDateTime(ValueBag bag, ModelReader reader, TaskFieldId fieldId, ModelField field) {
				if(field.Type == ModelType.DateTime) {
					DateTime value = reader.ReadDateTime();
					bag.DateTimeValues.Add(fieldId, value);
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Common processing interface for all pseudo-subtypes.
		/// </summary>
		public interface ITaskSubclass {
			/// <summary>
			/// Write must emit a complete struct that includes the TaskType field, since Read
			/// cannot choose a subclass without it.
			/// </summary>
			SubType Type { get; }

			void Write(ModelWriter writer);
		}

		private static readonly Dictionary<TaskFieldId, FieldReader> fieldReaders;

		// For providing the detail associated with a subtype.
		public ITaskSubclass Subclass { get; private set; }
		public static NodeTask CreateRecoveryTask() {
			return new NodeTask { Subclass = new RecoveryTask() };
		}

		public static NodeTask CreateSubBcheckTask(OverlayEndPoint targetIdCumEndPoint,
			OverlayId testerNodeId, FragmentId specificFragmentToGet, DateTime scheduledTime) {

			return new NodeTask { Subclass = new BcheckTask(targetIdCumEndPoint, testerNodeId,
				specificFragmentToGet, scheduledTime) };
		}

		public static NodeTask CreateAdjustSettingsTask(Int64 uploadRate, Int64 uploadBurst,
			Int64 downloadRate, Int64 downloadBurst, Int64 maxConcurrentRequests, Int64 maxQueueLength,
			Int64 diskThrottle, Int64 maxConfirmBatchSize, Int64 maxConfirmBackoff) {

			return new NodeTask { Subclass = new AdjustSettingsTask(uploadRate, uploadBurst,
				downloadRate, downloadBurst, maxConcurrentRequests, maxQueueLength, diskThrottle,
				maxConfirmBatchSize, maxConfirmBackoff) };
		}

		/// <summary>
		/// Write data to stream in serialized format to be sent via protocol packets.
		/// </summary>
		/// <param name="writer">The stream to output the serialized data.</param>
		public void Write(ModelWriter writer) {
			// A task with no Subclass writes nothing at all, not even an empty struct.
			if(Subclass != null) {
				Subclass.Write(writer);
			}
		}

		/// <summary>
		/// Read serialized data from given stream.
		/// </summary>
		/// <param name="reader">The object providing serialized data to parse.</param>
		public void Read(ModelReader reader) {
			// Build a holder for protocol message values first and then shove them into a object for callers.
			ValueBag bag = new ValueBag();
			ModelField field;

			// Each reader stores with Dictionary.Add, which throws ArgumentException when a key is
			// already present. So a field ID that appears twice in one message aborts the whole
			// Read; the second value never overwrites the first.
			while(true) {
				// Find our next avatar of a specification field
				field = reader.ReadFieldBegin();
				if(field.Type == ModelType.Stop) {
					break;
				}

				// Any Int16 id casts to TaskFieldId. IDs with no enum member have no entry in
				// fieldReaders and fall through to Skip.
				TaskFieldId fieldId = (TaskFieldId)field.Id;

				// Unknown IDs fail the ContainsKey test before the indexer runs, so no
				// KeyNotFoundException is thrown. A known ID sent with a different wire type makes
				// its reader return false without consuming anything. Skip can then discard the
				// whole value and keep the stream aligned.
				if(!fieldReaders.ContainsKey(fieldId) || !fieldReaders[fieldId](bag, reader, fieldId, field)) {
					// A field ID that we don't know about or it is of the wrong type
					reader.Skip(field.Type);
				}

				// ReadFieldEnd runs for read and skipped fields alike, pairing every
				// ReadFieldBegin.
				reader.ReadFieldEnd();
			}

			// Without TaskType, Read returns and leaves Subclass untouched. For a freshly
			// constructed task that means null, so ToString gives "[empty task]" and Write emits
			// nothing.
			if(!bag.SubTypeValues.ContainsKey(TaskFieldId.TaskType)) {
				// Invalid pseudo-subtype, without this we had no idea which subtype to construct.
				return;
			}

			// Parse type.
			SubType subType = bag.SubTypeValues[TaskFieldId.TaskType];

			// A type byte outside the three known values matches no branch and leaves Subclass
			// unchanged. BcheckTask.Create can also return null, which leaves Subclass null.
			if(subType == SubType.Recovery) {
				Subclass = RecoveryTask.Create(bag);
			} else if(subType == SubType.Bcheck) {
				Subclass = BcheckTask.Create(bag);
			} else if(subType == SubType.AdjustSettings) {
				Subclass = AdjustSettingsTask.Create(bag);
			}
		}

		#region Subtypes

		public class RecoveryTask : ITaskSubclass {
			public SubType Type {
				get { return SubType.Recovery; }
			}

			public static RecoveryTask Create(ValueBag bag) {
				return new RecoveryTask();	// no fields
			}

			public void Write(ModelWriter writer) {
				writer.WriteStructBegin(new ModelStruct { });

				// Read gathers every field before it dispatches, so the position of TaskType
				// within the struct does not matter to it.
				writer.WriteFieldBegin(new ModelField(TaskFieldId.TaskType.ToString(), (Int16)TaskFieldId.TaskType, ModelType.Byte));
				writer.WriteByte((byte)SubType.Recovery);
				writer.WriteFieldEnd();

				// The stop marker is what ends Read's loop; every subclass's Write must close with
				// it.
				writer.WriteFieldStop();
				writer.WriteStructEnd();
			}

			#region Object overrides

			public override string ToString() {
				return "Recovery task";
			}

			#endregion
		}

		public class BcheckTask : ITaskSubclass {
			public BcheckTask(OverlayEndPoint targetIdCumEndPoint, OverlayId testerNodeId, 
				FragmentId specificFragmentToGet, DateTime scheduledTime) {
				this.TargetIdCumEndPoint = targetIdCumEndPoint;
				this.TesterNodeId = testerNodeId;
				this.SpecificFragmentToGet = specificFragmentToGet;
				this.ScheduledTime = scheduledTime;
				// The hash is fixed at construction and stays valid because the setters are
				// private. It uses the same members Equals compares, plus the constant Type, so
				// equal tasks hash alike.
				this.hash = TargetIdCumEndPoint.GetHashCode() ^ SpecificFragmentToGet.GetHashCode() ^ (Int32)Type;
			}

			public OverlayEndPoint TargetIdCumEndPoint { get; private set; }
			public OverlayId TesterNodeId { get; private set; }
			public FragmentId SpecificFragmentToGet { get; private set; }
			public DateTime ScheduledTime { get; private set; }

			public SubType Type {
				get { return SubType.Bcheck; }
			}

			public static BcheckTask Create(ValueBag bag) {
				// All six fields are required; one that is missing, or sent with the wrong wire
				// type, yields null. BcheckLegacyBlockId has no reader and is skipped, so a
				// message carrying only the legacy block ID is rejected here.
				if(!bag.OverlayEndPointValues.ContainsKey(TaskFieldId.BcheckTarget)
					|| !bag.OverlayValues.ContainsKey(TaskFieldId.BcheckTester)
					|| !bag.UInt64Values.ContainsKey(TaskFieldId.BcheckBlockId)
					|| !bag.ByteValues.ContainsKey(TaskFieldId.BcheckFragmentNumber)
					|| !bag.ByteArrayValues.ContainsKey(TaskFieldId.BcheckFragmentId)
					|| !bag.DateTimeValues.ContainsKey(TaskFieldId.BcheckTimestamp))
					return null;

				// FragmentId is rebuilt from three separate wire fields; Write splits it back into
				// the same three IDs.
				FragmentId frag = new FragmentId { BlockId = bag.UInt64Values[TaskFieldId.BcheckBlockId], 
					FragmentNumber = bag.ByteValues[TaskFieldId.BcheckFragmentNumber], 
					Hash = new HashId(bag.ByteArrayValues[TaskFieldId.BcheckFragmentId], 0)
				};

				BcheckTask ta = new BcheckTask(bag.OverlayEndPointValues[TaskFieldId.BcheckTarget],
					bag.OverlayValues[TaskFieldId.BcheckTester], frag, 
					bag.DateTimeValues[TaskFieldId.BcheckTimestamp]);

				return ta;
			}

			public void Write(ModelWriter writer) {
				writer.WriteStructBegin(new ModelStruct { });

				writer.WriteFieldBegin(new ModelField(TaskFieldId.TaskType.ToString(), (Int16)TaskFieldId.TaskType, ModelType.Byte));
				writer.WriteByte((byte)SubType.Bcheck);
				writer.WriteFieldEnd();

				// Struct type
				writer.WriteFieldBegin(new ModelField(TaskFieldId.BcheckTarget.ToString(), (Int16)TaskFieldId.BcheckTarget, ModelType.Struct));
				TargetIdCumEndPoint.Write(writer);
				writer.WriteFieldEnd();

				// Struct type
				writer.WriteFieldBegin(new ModelField(TaskFieldId.BcheckTester.ToString(), (Int16)TaskFieldId.BcheckTester, ModelType.Struct));
				TesterNodeId.Write(writer);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.BcheckBlockId.ToString(), (Int16)TaskFieldId.BcheckBlockId, ModelType.UInt64));
				writer.WriteUInt64(SpecificFragmentToGet.BlockId);
				writer.WriteFieldEnd();
				writer.WriteFieldBegin(new ModelField(TaskFieldId.BcheckFragmentNumber.ToString(), (Int16)TaskFieldId.BcheckFragmentNumber, ModelType.Byte));
				writer.WriteByte(SpecificFragmentToGet.FragmentNumber);
				writer.WriteFieldEnd();
				writer.WriteFieldBegin(new ModelField(TaskFieldId.BcheckFragmentId.ToString(), (Int16)TaskFieldId.BcheckFragmentId, ModelType.ByteArray));
				writer.WriteBytes(SpecificFragmentToGet.Hash.GetBytes());
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.BcheckTimestamp.ToString(), (Int16)TaskFieldId.BcheckTimestamp, ModelType.DateTime));
				writer.WriteDateTime(ScheduledTime);
				writer.WriteFieldEnd();

				writer.WriteFieldStop();
				writer.WriteStructEnd();
			}

			#region Object overrides

			public override string ToString() {
				return String.Format("Bcheck task: targetNodeID+endPoint={0}, testerNodeID={1}, specificFragment={2}, scheduledTime={3}.",
					TargetIdCumEndPoint.ToString(), TesterNodeId.ToString(), SpecificFragmentToGet, ScheduledTime.ToString());
			}

			private readonly int hash;

			public override int GetHashCode() {
				return hash;
			}

			/// <summary>
			/// Equality ignores TesterNodeId and ScheduledTime. Two checks of the same fragment at
			/// the same target compare equal even when they name different testers or times.
			/// </summary>
			public override bool Equals(object obj) {
				BcheckTask that = obj as BcheckTask;
				return that != null && that.TargetIdCumEndPoint.Equals(this.TargetIdCumEndPoint)
					&& that.SpecificFragmentToGet.Equals(this.SpecificFragmentToGet);
			}

			#endregion
		}

		public class AdjustSettingsTask : ITaskSubclass {
			public AdjustSettingsTask(Int64 uploadRate, Int64 uploadBurst, Int64 downloadRate,
				Int64 downloadBurst, Int64 maxConcurrentRequests, Int64 maxQueueLength,
				Int64 diskThrottle, Int64 maxConfirmBatchSize, Int64 maxConfirmBackoff) {

				this.UploadRate = uploadRate;
				this.UploadBurst = uploadBurst;
				this.DownloadRate = downloadRate;
				this.DownloadBurst = downloadBurst;
				this.MaxConcurrentRequests = maxConcurrentRequests;
				this.MaxQueueLength = maxQueueLength;
				this.DiskSeeksPerSecond = diskThrottle;
				this.ConfirmBatchLimit = maxConfirmBatchSize;
				this.ConfirmBackoffLimitInSeconds = maxConfirmBackoff;
				// XOR lets terms cancel. With uploadRate and downloadRate both 100, those two
				// terms together contribute 0, so swapped or repeated values produce the same
				// hash. Equals still compares each field.
				hash = uploadRate.GetHashCode() ^ uploadBurst.GetHashCode() ^ downloadRate.GetHashCode()
					^ downloadBurst.GetHashCode() ^ maxConcurrentRequests.GetHashCode() ^ maxQueueLength.GetHashCode()
					^ diskThrottle.GetHashCode() ^ maxConfirmBatchSize.GetHashCode() ^ maxConfirmBackoff.GetHashCode()
					^ Type.GetHashCode();
			}

			public Int64 UploadRate { get; private set; }
			public Int64 UploadBurst { get; private set; }
			public Int64 DownloadRate { get; private set; }
			public Int64 DownloadBurst { get; private set; }
			public Int64 MaxConcurrentRequests { get; private set; }
			public Int64 MaxQueueLength { get; private set; }
			public Int64 DiskSeeksPerSecond { get; private set; }
			public Int64 ConfirmBackoffLimitInSeconds { get; private set; }
			public Int64 ConfirmBatchLimit { get; private set; }

			public SubType Type {
				get { return SubType.AdjustSettings; }
			}

			/// <summary>
			/// Settings absent from the message default to -1 rather than failing the task. Because
			/// Write always emits all nine, a -1 filled in here goes back out as an explicit -1 on
			/// the next Write.
			/// </summary>
			public static AdjustSettingsTask Create(ValueBag bag) {
				return new AdjustSettingsTask(
					bag.Int64Values.ContainsKey(TaskFieldId.SettingsUploadRate)
						? bag.Int64Values[TaskFieldId.SettingsUploadRate] : -1,

					bag.Int64Values.ContainsKey(TaskFieldId.SettingsUploadBurst)
						? bag.Int64Values[TaskFieldId.SettingsUploadBurst] : -1,

					bag.Int64Values.ContainsKey(TaskFieldId.SettingsDownloadRate)
						? bag.Int64Values[TaskFieldId.SettingsDownloadRate] : -1,
					
					bag.Int64Values.ContainsKey(TaskFieldId.SettingsDownloadBurst)
						? bag.Int64Values[TaskFieldId.SettingsDownloadBurst] : -1,

					bag.Int64Values.ContainsKey(TaskFieldId.SettingsConcurrentLimit)
						? bag.Int64Values[TaskFieldId.SettingsConcurrentLimit] : -1,

					bag.Int64Values.ContainsKey(TaskFieldId.SettingsQueueLimit)
						? bag.Int64Values[TaskFieldId.SettingsQueueLimit] : -1,

					bag.Int64Values.ContainsKey(TaskFieldId.SettingsDiskThrottle)
						? bag.Int64Values[TaskFieldId.SettingsDiskThrottle] : -1,

					bag.Int64Values.ContainsKey(TaskFieldId.SettingsConfirmBatchLimit)
						? bag.Int64Values[TaskFieldId.SettingsConfirmBatchLimit] : -1,

					bag.Int64Values.ContainsKey(TaskFieldId.SettingsConfirmBackoffLimit)
						? bag.Int64Values[TaskFieldId.SettingsConfirmBackoffLimit] : -1
				);
			}

			public void Write(ModelWriter writer) {
				writer.WriteStructBegin(new ModelStruct { });

				writer.WriteFieldBegin(new ModelField(TaskFieldId.TaskType.ToString(), (Int16)TaskFieldId.TaskType, ModelType.Byte));
				writer.WriteByte((byte)SubType.AdjustSettings);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsUploadRate.ToString(), (Int16)TaskFieldId.SettingsUploadRate, ModelType.Int64));
				writer.WriteInt64(UploadRate);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsUploadBurst.ToString(), (Int16)TaskFieldId.SettingsUploadBurst, ModelType.Int64));
				writer.WriteInt64(UploadBurst);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsDownloadRate.ToString(), (Int16)TaskFieldId.SettingsDownloadRate, ModelType.Int64));
				writer.WriteInt64(DownloadRate);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsDownloadBurst.ToString(), (Int16)TaskFieldId.SettingsDownloadBurst, ModelType.Int64));
				writer.WriteInt64(DownloadBurst);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsConcurrentLimit.ToString(), (Int16)TaskFieldId.SettingsConcurrentLimit, ModelType.Int64));
				writer.WriteInt64(MaxConcurrentRequests);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsQueueLimit.ToString(), (Int16)TaskFieldId.SettingsQueueLimit, ModelType.Int64));
				writer.WriteInt64(MaxQueueLength);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsDiskThrottle.ToString(), (Int16)TaskFieldId.SettingsDiskThrottle, ModelType.Int64));
				writer.WriteInt64(DiskSeeksPerSecond);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsConfirmBatchLimit.ToString(), (Int16)TaskFieldId.SettingsConfirmBatchLimit, ModelType.Int64));
				writer.WriteInt64(ConfirmBatchLimit);
				writer.WriteFieldEnd();

				writer.WriteFieldBegin(new ModelField(TaskFieldId.SettingsConfirmBackoffLimit.ToString(), (Int16)TaskFieldId.SettingsConfirmBackoffLimit, ModelType.Int64));
				writer.WriteInt64(ConfirmBackoffLimitInSeconds);
				writer.WriteFieldEnd();

				writer.WriteFieldStop();
				writer.WriteStructEnd();
			}

			#region Object overrides

			public override string ToString() {
				return String.Format("Adjust settings task, upload rate {0}, upload burst {1}, download rate {2}, download burst {3}, max concurrent requests {4}, queue limit {5}, disk throttle {6}, confirm batch {7}, confirm backoff {8}.",
					UploadRate.ToString(), UploadBurst.ToString(), DownloadRate.ToString(), DownloadBurst.ToString(), MaxConcurrentRequests.ToString(),
					MaxQueueLength.ToString(), DiskSeeksPerSecond.ToString(), ConfirmBatchLimit.ToString(), ConfirmBackoffLimitInSeconds.ToString());
			}

			private readonly int hash;

			public override int GetHashCode() {
				return hash;
			}

			public override bool Equals(object obj) {
				AdjustSettingsTask that = obj as AdjustSettingsTask;
				return that != null && that.UploadRate == UploadRate && that.UploadBurst == UploadBurst
					&& that.DownloadRate == DownloadRate && that.DownloadBurst == DownloadBurst
					&& that.MaxConcurrentRequests == MaxConcurrentRequests && that.MaxQueueLength == MaxQueueLength
					&& that.DiskSeeksPerSecond == DiskSeeksPerSecond && that.ConfirmBatchLimit == ConfirmBatchLimit
					&& that.ConfirmBackoffLimitInSeconds == ConfirmBackoffLimitInSeconds;
			}

			#endregion
		}

		#endregion

		/// <summary>
		/// Each entry must match the ModelType the subclasses write for that ID: BcheckBlockId as
		/// UInt64, BcheckFragmentNumber as Byte, settings as Int64. On a mismatch the field is
		/// skipped on read, which turns a Bcheck task into null and a setting into -1. A new field
		/// ID needs an entry here, or it is always skipped.
		/// </summary>
		static NodeTask() {
			fieldReaders = new Dictionary<TaskFieldId, FieldReader>();

			fieldReaders.Add(TaskFieldId.TaskType, ValueBag.ReadSubType);
			fieldReaders.Add(TaskFieldId.BcheckTarget, ValueBag.ReadOverlayEndPoint);
			fieldReaders.Add(TaskFieldId.BcheckTester, ValueBag.ReadOverlay);
			fieldReaders.Add(TaskFieldId.BcheckFragmentId, ValueBag.ReadByteArray);
			fieldReaders.Add(TaskFieldId.BcheckTimestamp, ValueBag.ReadDateTime);
			fieldReaders.Add(TaskFieldId.SettingsUploadRate, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsDownloadRate, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsUploadBurst, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsDownloadBurst, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsConcurrentLimit, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsQueueLimit, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsDiskThrottle, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsConfirmBackoffLimit, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.SettingsConfirmBatchLimit, ValueBag.ReadInt64);
			fieldReaders.Add(TaskFieldId.BcheckBlockId, ValueBag.ReadUInt64);
			fieldReaders.Add(TaskFieldId.BcheckFragmentNumber, ValueBag.ReadByte);
			// RecoveryRequired lands in SubTypeValues under its own key, so it cannot overwrite
			// TaskType. RecoveryTask.Create reads nothing from the bag.
			fieldReaders.Add(TaskFieldId.RecoveryRequired, ValueBag.ReadSubType);
		}

		#region Object overrides

		public override String ToString() {
			return Subclass == null ? "[empty task]" : Subclass.ToString();
		}

		public override int GetHashCode() {
			return Subclass == null ? 0 : Subclass.GetHashCode();
		}

		/// <summary>
		/// A NodeTask with no Subclass equals only another with no Subclass, matching the hash of 0
		/// from GetHashCode.
		/// </summary>
		public override bool Equals(object obj) {
			NodeTask that = obj as NodeTask;
			return that == null ? false : Subclass == null ? that.Subclass == null : this.Subclass.Equals(that.Subclass);
		}

		#endregion
	}
}
