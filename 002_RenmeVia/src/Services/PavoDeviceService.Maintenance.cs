/*
 * Runs a maintenance command on a Pavo POS device and keeps that device's stored transaction
 * sequence in step. It opens a database connection and loads the POS named by PosId, or the
 * default active one when PosId is blank. It then takes a per-POS lock and dispatches on the
 * action. A sequence cursor seeded from the stored sequence supplies transaction numbers, and its
 * final next value is written back in finally before the lock is released. The end-of-day path
 * syncs the cursor to the sequence the device returns, and rewinds it on transport or sequence
 * failures so the number can be reused.
 */
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace RenmeVia.Services
{
    public sealed partial class PavoDeviceService
    {
        public async Task<PavoDeviceMaintenanceResponse> ExecuteDeviceMaintenanceAsync(PavoDeviceMaintenanceRequest request, CancellationToken cancellationToken)
        {
            string action = NormalizePavoDeviceMaintenanceAction(request?.Action);
            using var connection = DatabaseHelper.GetConnection();
            await connection.OpenAsync(cancellationToken);
            var pos = string.IsNullOrWhiteSpace(request?.PosId)
                ? await LoadDefaultActivePavoPositionAsync(connection, cancellationToken)
                : await LoadPosAsync(connection, request!.PosId!.Trim(), cancellationToken);

            // Each POS id gets one semaphore shared across calls, so maintenance requests to the
            // same device run one at a time and never hand out overlapping sequence numbers.
            var deviceLock = DeviceLocks.GetOrAdd(pos.Id, _ => new SemaphoreSlim(1, 1));
            await deviceLock.WaitAsync(cancellationToken);
            // The cursor is created only after the lock is held, so the numbers it hands out
            // belong to this call alone.
            var sequenceCursor = new PavoSequenceCursor(pos.Sequence);
            try
            {
                PavoDeviceMaintenanceResponse response;
                switch (action)
                {
                    case "updateTerminalData":
                        response = await SendHandleOnlyMaintenanceCommandAsync(pos, "UpdateTerminalData", action, sequenceCursor, cancellationToken);
                        break;
                    case "performEod":
                        response = await SendPerformEodMaintenanceCommandAsync(
                            pos,
                            action,
                            request?.MediatorId,
                            sequenceCursor,
                            cancellationToken);
                        break;
                    default:
                        throw new InvalidOperationException("Bilinmeyen Pavo bakim islemi.");
                }

                return response;
            }
            finally
            {
                try
                {
                    // CancellationToken.None lets the sequence be saved even after the caller
                    // cancels. The inner finally releases the lock even if saving throws.
                    await AdvanceSequenceAsync(connection, pos.Id, sequenceCursor.NextSequence, CancellationToken.None);
                }
                finally
                {
                    deviceLock.Release();
                }
            }
        }

        private async Task<PavoDeviceMaintenanceResponse> SendPerformEodMaintenanceCommandAsync(
            PavoPosConfig pos,
            string action,
            int? mediatorId,
            PavoSequenceCursor sequenceCursor,
            CancellationToken cancellationToken)
        {
            // The number is taken before sending and stays used unless one of the catches below
            // rewinds it.
            int sequenceNumber = sequenceCursor.Consume();
            try
            {
                // A mediator id that is null, zero or negative is sent as null. For example, 0
                // becomes null and 5 stays 5.
                var requestModel = new PavoPerformBatchEodRequest
                {
                    TransactionHandle = BuildTransactionHandle(pos.SerialNumber, sequenceNumber, pos.Fingerprint),
                    Sale = new PavoPerformBatchEodSale
                    {
                        MediatorId = mediatorId.GetValueOrDefault() <= 0 ? null : mediatorId,
                        AdditionalInfo = new PavoPerformBatchEodAdditionalInfo()
                    }
                };

                var response = await SendMaintenanceRequestAsync(
                    pos,
                    "PerformBatchEod",
                    action,
                    requestModel,
                    cancellationToken);

                if (response.ResponseTransactionSequence.HasValue)
                    sequenceCursor.SyncToResponseSequence(response.ResponseTransactionSequence.Value);

                return response;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                sequenceCursor.Rewind(sequenceNumber);
                throw;
            }
            catch (HttpRequestException)
            {
                sequenceCursor.Rewind(sequenceNumber);
                throw;
            }
            catch (InvalidOperationException ex) when (IsTransactionSequenceError(ex.Message))
            {
                sequenceCursor.Rewind(sequenceNumber);
                throw;
            }
        }
    }
}
