/*
 * Converts a ContributionMetrics object to and from the Velvarel.Core.Serialization model stream,
 * one numbered field at a time. Serialize opens a struct and writes each mapped property as a
 * begin, value and end triple in ascending id order. It then closes with a field stop and a struct
 * end. Deserialize walks the same shape: it reads field headers until it meets a Stop type and
 * dispatches on the id. It reads the value only when the wire type matches the expected one, and
 * otherwise skips it so the reader stays aligned. The two methods must agree on each id and type
 * pair, because the reader matches on those alone and ignores the label strings.
 */
using System;

using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model.Serializer
{
/// <summary>
/// Implements IModelSerializer for ContributionMetrics and keeps no fields of its own, so nothing
/// carries over between calls. Both methods take the target as object and cast it.
/// </summary>
public class ContributionMetricsSerializer : IModelSerializer
{
/// <summary>
/// Fills the supplied object in place rather than returning a new one. A property whose id never
/// arrives, or arrives with a different wire type, keeps whatever value the object already held. So
/// the caller sets defaults by how it constructs the target.
/// </summary>
public void Deserialize(ModelReader reader, object x)
{
// The as cast gives null for any other type. The method then throws a NullReferenceException at
// the first field it accepts, after part of the stream has already been consumed. Callers must
// therefore pass a ContributionMetrics.
var metrics = x as ContributionMetrics;
reader.ReadStructBegin();
// The loop has no count or length limit; it ends only when a header with type Stop is read.
while (true)
{
// Each iteration reads one field header carrying an Id and a wire Type. The terminating marker
// comes back as a header whose Type is Stop.
var field = reader.ReadFieldBegin();
// Breaking here skips ReadFieldEnd. This matches Serialize, which emits WriteFieldStop without a
// WriteFieldBegin or WriteFieldEnd around it.
if (field.Type == ModelType.Stop) {
break;
}
// Dispatch is on the numeric id only. Any id without a case, including every id above 68, reaches
// the default arm and is skipped.
switch (field.Id) {
case 1:
// Every case repeats this guard: the value is read only if the header's type equals the type
// Serialize writes for that id. For example, id 2 arriving as Int64 goes to Skip, and GetsReceived
// keeps its prior value rather than being read at the wrong width.
if (field.Type == ModelType.OverlayId) {
// A fresh OverlayId is built and filled from the reader before it is assigned. NodeId is replaced
// only once that Read call has returned.
var nodeId = new Velvarel.Core.OverlayId();
nodeId.Read(reader);
metrics.NodeId = nodeId;
}
else{
// Skip receives the header's type so the reader can step over that value, leaving the next
// ReadFieldBegin on a field header. Every else branch below relies on the same behaviour.
reader.Skip(field.Type);
}
break;
case 2:
if (field.Type == ModelType.Int32) {
metrics.GetsReceived = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 3:
if (field.Type == ModelType.Int32) {
metrics.GetsInProgress = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
// Id 4 has no case, so the sequence jumps from 3 to 5. Serialize never writes id 4 either.
case 5:
if (field.Type == ModelType.Int32) {
metrics.GetsSuccessful = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 6:
// Ids 6 and 11 expect Int64, while the other ids from 2 to 10 expect Int32. A writer must keep
// each id's width exactly as listed.
if (field.Type == ModelType.Int64) {
metrics.GetsBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 7:
if (field.Type == ModelType.Int32) {
metrics.PutsReceived = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 8:
if (field.Type == ModelType.Int32) {
metrics.PutsInProgress = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 9:
if (field.Type == ModelType.Int32) {
metrics.PutsIgnored = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 10:
if (field.Type == ModelType.Int32) {
metrics.PutsSuccessful = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 11:
if (field.Type == ModelType.Int64) {
metrics.PutsBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
// Id 12 has no case and is not written by Serialize; if it arrived, it would fall to the default
// skip.
case 13:
if (field.Type == ModelType.Double) {
metrics.RunningTimeSeconds = reader.ReadDouble();
}
else{
reader.Skip(field.Type);
}
break;
case 14:
// DateTime is its own wire type and is read with ReadDateTime. A value sent under another type,
// such as Int64, is skipped and LastReported stays unchanged.
if (field.Type == ModelType.DateTime) {
metrics.LastReported = reader.ReadDateTime();
}
else{
reader.Skip(field.Type);
}
break;
case 15:
if (field.Type == ModelType.Int64) {
metrics.HttpTotalRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 16:
if (field.Type == ModelType.Int64) {
metrics.HttpTotalRequestsSuccessful = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 17:
if (field.Type == ModelType.Int64) {
metrics.HttpTotalRequestsBusy = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 18:
if (field.Type == ModelType.Int64) {
metrics.HttpTotalRequestsFailed = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 19:
if (field.Type == ModelType.Int64) {
metrics.HttpTotalRequestsAborted = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 20:
if (field.Type == ModelType.Int64) {
metrics.HttpTotalRequestsDrained = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 21:
if (field.Type == ModelType.Int64) {
metrics.HttpTotalBytesDrained = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 22:
// Ids 13, 22, 23 and 46 are Double fields read with ReadDouble. An integer-typed value under these
// ids is skipped, not converted.
if (field.Type == ModelType.Double) {
metrics.HttpAverageQueueTime = reader.ReadDouble();
}
else{
reader.Skip(field.Type);
}
break;
case 23:
if (field.Type == ModelType.Double) {
metrics.HttpAverageProcessingTime = reader.ReadDouble();
}
else{
reader.Skip(field.Type);
}
break;
case 24:
if (field.Type == ModelType.Int64) {
metrics.GetAvailabilityRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 25:
if (field.Type == ModelType.Int64) {
metrics.GetAvailabilityBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 26:
if (field.Type == ModelType.Int64) {
metrics.GetBlockRecoveryRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 27:
if (field.Type == ModelType.Int64) {
metrics.GetBlockRecoveryBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 28:
if (field.Type == ModelType.Int64) {
metrics.GetSyncRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 29:
if (field.Type == ModelType.Int64) {
metrics.GetSyncBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 30:
if (field.Type == ModelType.Int64) {
metrics.PutAvailabilityRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 31:
if (field.Type == ModelType.Int64) {
metrics.PutAvailabilityBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 32:
if (field.Type == ModelType.Int64) {
metrics.PutBlockRecoveryRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 33:
if (field.Type == ModelType.Int64) {
metrics.PutBlockRecoveryBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 34:
if (field.Type == ModelType.Int64) {
metrics.PutBlockRecoveryOverflowRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 35:
if (field.Type == ModelType.Int64) {
metrics.PutBlockRecoveryOverflowBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 36:
if (field.Type == ModelType.Int64) {
metrics.PutFileRecoveryRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 37:
if (field.Type == ModelType.Int64) {
metrics.PutFileRecoveryBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 38:
if (field.Type == ModelType.Int64) {
metrics.PutFileRecoveryOverflowRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 39:
if (field.Type == ModelType.Int64) {
metrics.PutFileRecoveryOverflowBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
// Ids 40 and 41 have no case, so the sequence resumes at 42. Either id would fall to the default
// skip.
case 42:
if (field.Type == ModelType.Int64) {
metrics.PutSyncRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 43:
if (field.Type == ModelType.Int64) {
metrics.PutSyncBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 44:
if (field.Type == ModelType.Int64) {
metrics.PutSyncOverflowRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 45:
if (field.Type == ModelType.Int64) {
metrics.PutSyncOverflowBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 46:
if (field.Type == ModelType.Double) {
metrics.HttpThreadsPerRequest = reader.ReadDouble();
}
else{
reader.Skip(field.Type);
}
break;
case 47:
// Ids 47 to 51 are separate Boolean flags, each read on its own. The stream can therefore carry
// any combination of them set to true.
if (field.Type == ModelType.Boolean) {
metrics.EnablePortSuccess = reader.ReadBoolean();
}
else{
reader.Skip(field.Type);
}
break;
case 48:
if (field.Type == ModelType.Boolean) {
metrics.EnablePortFailed = reader.ReadBoolean();
}
else{
reader.Skip(field.Type);
}
break;
case 49:
if (field.Type == ModelType.Boolean) {
metrics.EnablePortConflict = reader.ReadBoolean();
}
else{
reader.Skip(field.Type);
}
break;
case 50:
if (field.Type == ModelType.Boolean) {
metrics.EnablePortPrivateNetwork = reader.ReadBoolean();
}
else{
reader.Skip(field.Type);
}
break;
case 51:
if (field.Type == ModelType.Boolean) {
metrics.EnablePortNoDevices = reader.ReadBoolean();
}
else{
reader.Skip(field.Type);
}
break;
case 52:
// Ids 52 and 53 travel as a single byte each through ReadByte. An Int32 sent under these ids is
// skipped, not narrowed.
if (field.Type == ModelType.Byte) {
metrics.UpnpDeviceCount = reader.ReadByte();
}
else{
reader.Skip(field.Type);
}
break;
case 53:
if (field.Type == ModelType.Byte) {
metrics.PmpDeviceCount = reader.ReadByte();
}
else{
reader.Skip(field.Type);
}
break;
case 54:
// Ids 54 to 66 expect Int32 counters, and ids 67 and 68 after them expect Int64.
if (field.Type == ModelType.Int32) {
metrics.BcheckTestsReceived = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 55:
if (field.Type == ModelType.Int32) {
metrics.BcheckTestsSuccessful = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 56:
if (field.Type == ModelType.Int32) {
metrics.BcheckTestsNoEndpoint = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 57:
if (field.Type == ModelType.Int32) {
metrics.BcheckTestsPutFailed = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 58:
if (field.Type == ModelType.Int32) {
metrics.BcheckTestsGetFailed = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 59:
if (field.Type == ModelType.Int32) {
metrics.BcheckTestsFailedReport = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 60:
if (field.Type == ModelType.Int32) {
metrics.RecoverBlocksReceived = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 61:
if (field.Type == ModelType.Int32) {
metrics.RecoverBlocksSuccessful = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 62:
if (field.Type == ModelType.Int32) {
metrics.RecoverBlocksCancelled = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 63:
if (field.Type == ModelType.Int32) {
metrics.RecoverBlocksFragmentsRepaired = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 64:
if (field.Type == ModelType.Int32) {
metrics.RecoverBlocksIgnored = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 65:
if (field.Type == ModelType.Int32) {
metrics.RecoverBlocksNotNeeded = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 66:
if (field.Type == ModelType.Int32) {
metrics.RecoverBlockErrors = reader.ReadInt32();
}
else{
reader.Skip(field.Type);
}
break;
case 67:
if (field.Type == ModelType.Int64) {
metrics.PutSeedPlacementRequests = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
case 68:
if (field.Type == ModelType.Int64) {
metrics.PutSeedPlacementBytesTransferred = reader.ReadInt64();
}
else{
reader.Skip(field.Type);
}
break;
 // Any id with no case, for example 4 or 69, is stepped over with Skip so the loop can move on to
 // the next header instead of stopping.
 default: reader.Skip(field.Type); break;
}
// Runs after every non-Stop field, whether it was read or skipped, so the reader's begin and end
// calls stay balanced.
reader.ReadFieldEnd();
}
// Closes the struct opened by ReadStructBegin once the Stop marker has ended the loop.
reader.ReadStructEnd();
}

/// <summary>
/// Writes every mapped property unconditionally, in ascending id order, with no check for default
/// values. A zero counter or a false flag is still emitted.
/// </summary>
public void Serialize(ModelWriter writer, object x)
{
// As in Deserialize, any other object type yields null here. The NodeId access then throws after
// the struct begin and the first field header have already been written.
var metrics = x as ContributionMetrics;
// A new, empty ModelStruct is passed as the struct descriptor, and the matching WriteStructEnd is
// the last call.
writer.WriteStructBegin(new ModelStruct());
// Each field follows the same three steps: WriteFieldBegin with a label, id and wire type, then
// the value, then WriteFieldEnd. Deserialize matches on exactly this id and type, so changing
// either on one side only makes the reader skip the field.
writer.WriteFieldBegin(new ModelField("nodeId", 1, ModelType.OverlayId));
// NodeId writes itself through its own Write method, mirroring the OverlayId.Read call Deserialize
// makes for id 1.
metrics.NodeId.Write(writer);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getsReceived", 2, ModelType.Int32));
writer.WriteInt32(metrics.GetsReceived);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getsInProgress", 3, ModelType.Int32));
writer.WriteInt32(metrics.GetsInProgress);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getsSuccessful", 5, ModelType.Int32));
writer.WriteInt32(metrics.GetsSuccessful);
writer.WriteFieldEnd();
// The declared type and the write call must agree. Deserialize chooses ReadInt64 from the declared
// Int64 alone, so writing a different width under this header would misalign the stream.
writer.WriteFieldBegin(new ModelField("getsBytesTransferred", 6, ModelType.Int64));
writer.WriteInt64(metrics.GetsBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putsReceived", 7, ModelType.Int32));
writer.WriteInt32(metrics.PutsReceived);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putsInProgress", 8, ModelType.Int32));
writer.WriteInt32(metrics.PutsInProgress);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putsIgnored", 9, ModelType.Int32));
writer.WriteInt32(metrics.PutsIgnored);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putsSuccessful", 10, ModelType.Int32));
writer.WriteInt32(metrics.PutsSuccessful);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putsBytesTransferred", 11, ModelType.Int64));
writer.WriteInt64(metrics.PutsBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("runningTimeSeconds", 13, ModelType.Double));
writer.WriteDouble(metrics.RunningTimeSeconds);
writer.WriteFieldEnd();
// Written with WriteDateTime under the DateTime type, which matches the only branch in Deserialize
// that accepts id 14.
writer.WriteFieldBegin(new ModelField("lastReported", 14, ModelType.DateTime));
writer.WriteDateTime(metrics.LastReported);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpTotalRequests", 15, ModelType.Int64));
writer.WriteInt64(metrics.HttpTotalRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpTotalRequestsSuccessful", 16, ModelType.Int64));
writer.WriteInt64(metrics.HttpTotalRequestsSuccessful);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpTotalRequestsBusy", 17, ModelType.Int64));
writer.WriteInt64(metrics.HttpTotalRequestsBusy);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpTotalRequestsFailed", 18, ModelType.Int64));
writer.WriteInt64(metrics.HttpTotalRequestsFailed);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpTotalRequestsAborted", 19, ModelType.Int64));
writer.WriteInt64(metrics.HttpTotalRequestsAborted);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpTotalRequestsDrained", 20, ModelType.Int64));
writer.WriteInt64(metrics.HttpTotalRequestsDrained);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpTotalBytesDrained", 21, ModelType.Int64));
writer.WriteInt64(metrics.HttpTotalBytesDrained);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpAverageQueueTime", 22, ModelType.Double));
writer.WriteDouble(metrics.HttpAverageQueueTime);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("httpAverageProcessingTime", 23, ModelType.Double));
writer.WriteDouble(metrics.HttpAverageProcessingTime);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getAvailabilityRequests", 24, ModelType.Int64));
writer.WriteInt64(metrics.GetAvailabilityRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getAvailabilityBytesTransferred", 25, ModelType.Int64));
writer.WriteInt64(metrics.GetAvailabilityBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getBlockRecoveryRequests", 26, ModelType.Int64));
writer.WriteInt64(metrics.GetBlockRecoveryRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getBlockRecoveryBytesTransferred", 27, ModelType.Int64));
writer.WriteInt64(metrics.GetBlockRecoveryBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getSyncRequests", 28, ModelType.Int64));
writer.WriteInt64(metrics.GetSyncRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("getSyncBytesTransferred", 29, ModelType.Int64));
writer.WriteInt64(metrics.GetSyncBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putAvailabilityRequests", 30, ModelType.Int64));
writer.WriteInt64(metrics.PutAvailabilityRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putAvailabilityBytesTransferred", 31, ModelType.Int64));
writer.WriteInt64(metrics.PutAvailabilityBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putBlockRecoveryRequests", 32, ModelType.Int64));
writer.WriteInt64(metrics.PutBlockRecoveryRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putBlockRecoveryBytesTransferred", 33, ModelType.Int64));
writer.WriteInt64(metrics.PutBlockRecoveryBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putBlockRecoveryOverflowRequests", 34, ModelType.Int64));
writer.WriteInt64(metrics.PutBlockRecoveryOverflowRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putBlockRecoveryOverflowBytesTransferred", 35, ModelType.Int64));
writer.WriteInt64(metrics.PutBlockRecoveryOverflowBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putFileRecoveryRequests", 36, ModelType.Int64));
writer.WriteInt64(metrics.PutFileRecoveryRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putFileRecoveryBytesTransferred", 37, ModelType.Int64));
writer.WriteInt64(metrics.PutFileRecoveryBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putFileRecoveryOverflowRequests", 38, ModelType.Int64));
writer.WriteInt64(metrics.PutFileRecoveryOverflowRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putFileRecoveryOverflowBytesTransferred", 39, ModelType.Int64));
writer.WriteInt64(metrics.PutFileRecoveryOverflowBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putSyncRequests", 42, ModelType.Int64));
writer.WriteInt64(metrics.PutSyncRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putSyncBytesTransferred", 43, ModelType.Int64));
writer.WriteInt64(metrics.PutSyncBytesTransferred);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putSyncOverflowRequests", 44, ModelType.Int64));
writer.WriteInt64(metrics.PutSyncOverflowRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putSyncOverflowBytesTransferred", 45, ModelType.Int64));
writer.WriteInt64(metrics.PutSyncOverflowBytesTransferred);
writer.WriteFieldEnd();
// The label here differs from the property name. Only id 46 and the Double type matter to
// Deserialize, so HttpThreadsPerRequest is still filled on reading.
writer.WriteFieldBegin(new ModelField("httpThreadPerRequest", 46, ModelType.Double));
writer.WriteDouble(metrics.HttpThreadsPerRequest);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("enablePortSuccess", 47, ModelType.Boolean));
writer.WriteBoolean(metrics.EnablePortSuccess);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("enablePortFailed", 48, ModelType.Boolean));
writer.WriteBoolean(metrics.EnablePortFailed);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("enablePortConflict", 49, ModelType.Boolean));
writer.WriteBoolean(metrics.EnablePortConflict);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("enablePortPrivateNetwork", 50, ModelType.Boolean));
writer.WriteBoolean(metrics.EnablePortPrivateNetwork);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("enablePortNoDevices", 51, ModelType.Boolean));
writer.WriteBoolean(metrics.EnablePortNoDevices);
writer.WriteFieldEnd();
// Ids 52 and 53 are written with WriteByte under the Byte type, matching the ReadByte branches in
// Deserialize.
writer.WriteFieldBegin(new ModelField("upnpDeviceCount", 52, ModelType.Byte));
writer.WriteByte(metrics.UpnpDeviceCount);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("pmpDeviceCount", 53, ModelType.Byte));
writer.WriteByte(metrics.PmpDeviceCount);
writer.WriteFieldEnd();
// From id 54 through 66 every value goes out as Int32, the width the reader's guards demand for
// those ids.
writer.WriteFieldBegin(new ModelField("bcheckTestsReceived", 54, ModelType.Int32));
writer.WriteInt32(metrics.BcheckTestsReceived);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("bcheckTestsSuccessful", 55, ModelType.Int32));
writer.WriteInt32(metrics.BcheckTestsSuccessful);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("bcheckTestsNoEndpoint", 56, ModelType.Int32));
writer.WriteInt32(metrics.BcheckTestsNoEndpoint);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("bcheckTestsPutFailed", 57, ModelType.Int32));
writer.WriteInt32(metrics.BcheckTestsPutFailed);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("bcheckTestsGetFailed", 58, ModelType.Int32));
writer.WriteInt32(metrics.BcheckTestsGetFailed);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("bcheckTestsFailedReport", 59, ModelType.Int32));
writer.WriteInt32(metrics.BcheckTestsFailedReport);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("recoverBlocksReceived", 60, ModelType.Int32));
writer.WriteInt32(metrics.RecoverBlocksReceived);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("recoverBlocksSuccessful", 61, ModelType.Int32));
writer.WriteInt32(metrics.RecoverBlocksSuccessful);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("recoverBlocksCancelled", 62, ModelType.Int32));
writer.WriteInt32(metrics.RecoverBlocksCancelled);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("recoverBlocksFragmentsRepaired", 63, ModelType.Int32));
writer.WriteInt32(metrics.RecoverBlocksFragmentsRepaired);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("recoverBlocksIgnored", 64, ModelType.Int32));
writer.WriteInt32(metrics.RecoverBlocksIgnored);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("recoverBlocksNotNeeded", 65, ModelType.Int32));
writer.WriteInt32(metrics.RecoverBlocksNotNeeded);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("recoverBlockErrors", 66, ModelType.Int32));
writer.WriteInt32(metrics.RecoverBlockErrors);
writer.WriteFieldEnd();
// The last two fields, ids 67 and 68, use Int64; any field added after them needs a matching case
// in Deserialize, or it will be skipped on reading.
writer.WriteFieldBegin(new ModelField("putSeedPlacementRequests", 67, ModelType.Int64));
writer.WriteInt64(metrics.PutSeedPlacementRequests);
writer.WriteFieldEnd();
writer.WriteFieldBegin(new ModelField("putSeedPlacementBytesTransferred", 68, ModelType.Int64));
writer.WriteInt64(metrics.PutSeedPlacementBytesTransferred);
writer.WriteFieldEnd();
// The field stop is what ends Deserialize's loop. Without it, the reader would keep calling
// ReadFieldBegin past the last field.
writer.WriteFieldStop();
// Closes the struct after the field stop. This is the same order Deserialize follows, breaking on
// Stop before it calls ReadStructEnd.
writer.WriteStructEnd();
}
}
}
