/*
 * Takes server messages and sends each to the code that handles it. Run turns a URL into a message
 * box, using the token in the URL or one from a stored profile, or into a location that yields a
 * single message. The StartFlow overloads then switch on the message type. Some messages become
 * requests that the ILinkActivSignals sink shows for acceptance, while delete, ping and
 * card-encoding messages are executed and answered at once. The Accept callbacks do the work once
 * a request is accepted, answer through MessageBox.Respond, and through FinalRespond may schedule
 * the application to exit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Core;
using Fenbebex;
using Logger;
using ServiceApi;
using static Core.PinAdmin;

namespace RequestExecution
{
    public class MessagePump
    {
        /// <summary>
        /// The only instance state. Progress, results, requests and errors are reported to it, and
        /// static helpers never touch it.
        /// </summary>
        private readonly ILinkActivSignals _linkActivSignals;

        public MessagePump(ILinkActivSignals linkActivSignals)
        {
            _linkActivSignals = linkActivSignals;
        }

        /// <summary>
        /// Returns false with an empty token when no stored profile matches, which lets Run move on
        /// to its next URL case.
        /// </summary>
        private static bool TryGetTokenFromProfiles(Uri boxUri, out string token)
        {
            // The first stored profile with a non-empty token for the same box address wins.
            // Addresses are compared by their string form; profiles without a box never match.
            var matches = ProfileStore.Stored().Where(x => x.BoxUri?.ToString() == boxUri.ToString()).Where(x => !string.IsNullOrEmpty(x.Token));
            // The query is deferred, so Any and First each enumerate the stored profiles again.
            if (matches.Any())
            {
                token = matches.First().Token;
                return true;
            }

            token = string.Empty;
            return false;
        }

        /// <summary>
        /// Used only for a SpinMessage that arrived without a box. It resolves the box from the
        /// profile that matches both the profile id and the smart card id, and throws if that
        /// profile is missing or its address and token fail MessageBox.IsValid.
        /// </summary>
        private static MessageBox GetMessageBox(SpinMessage msg)
        {
            if (!ProfileStore.TryGetStored(msg.ProfileId, msg.SmartCardId, out var p) || !MessageBox.IsValid(p.BoxUri, p.Token))
            {
                throw new InvalidOperationException("Could not get a valid permanent message box for PIN reset");
            }

            return new MessageBox(p.BoxUri, p.Token);
        }

        public async Task Run(Uri url)
        {
            // The address that comes out of this call is used by every branch. The case order
            // matters: a token carried in the URL wins over a token from a stored profile.
            switch (MessageBox.GetInnerUrlType(url, out var address))
            {
                case MessageBox.UrlType.MessageBox when MessageBox.TryGetToken(url, out var token):
                    {
                        var messageBox = new MessageBox(address, token);
                        await StartFlow(messageBox);
                        break;
                    }

                case MessageBox.UrlType.MessageBox when TryGetTokenFromProfiles(address, out var profileToken):
                    {
                        var messageBox = new MessageBox(address, profileToken);
                        await StartFlow(messageBox);
                        break;
                    }

                // A message-box URL with no token in either place cannot be polled.
                case MessageBox.UrlType.MessageBox:
                    throw new ArgumentException($"Could not find token for Uri {url}");
                // A location gives one message with a 100-second limit, and no box is kept for
                // replies that follow.
                case MessageBox.UrlType.Location:
                    {
                        var (err, message) = await MessageBox.ProcessLocation(address, TimeSpan.FromSeconds(100))
                            .ConfigureAwait(true);
                        if (err != ErrorDetail.NoError)
                        {
                            // A failed fetch is only signalled, and Run returns normally without
                            // throwing.
                            _linkActivSignals.FirstMessageFailed(ServiceApiResultCode.Error);
                            break;
                        }

                        if (message is PEncodeMessage)
                        {
                            // We don't have a message box, so the encoding script can't be executed
                            _linkActivSignals.FirstMessageFailed(ServiceApiResultCode.Error);
                            throw new ArgumentException($"PEncodeMessage message from Uri {url} need a message box to operate");
                        }

                        // The single-argument overload runs next, so a SpinMessage from a location
                        // finds its reply box through GetMessageBox.
                        _linkActivSignals.FirstMessageDone();
                        await StartFlow(message); // Could be null. Will be treated as invalid.

                        break;
                    }
                    
                case MessageBox.UrlType.Invalid:
                    throw new ArgumentException($"Not a valid Uri {url}");
            }
        }

        /// <summary>
        /// Polls exactly one message. A poll error is signalled as a first-message failure and then
        /// thrown as ServiceApiException.
        /// </summary>
        public async Task StartFlow(MessageBox messageBox)
        {
            var (err, message) = await messageBox.PollMessageAsync(TimeSpan.FromSeconds(11)); // Allow message box to timeout first
            if (err != ErrorDetail.NoError)
            {
                _linkActivSignals.FirstMessageFailed(ServiceApiResultCode.Error);
                throw new ServiceApiException(err);
            }

            // The box is passed on because card-encoding sessions and PIN resets must keep
            // answering through it.
            await StartFlow(message, messageBox);
        }

        /// <summary>
        /// First-message success is signalled before the type check, so it comes even when the
        /// message later proves invalid. Only PEncode and Spin messages use the box; all other
        /// messages go to the single-argument overload.
        /// </summary>
        public async Task StartFlow(Message message, MessageBox? messageBox)
        {
            _linkActivSignals.FirstMessageDone();

            switch (message)
            {
                case PEncodeMessage pEncodeMessage:
                    // The null-forgiving box relies on this overload being reached through
                    // StartFlow(MessageBox). A null box would only fail inside the session.
                    await HandlePEncode(pEncodeMessage, messageBox!).ConfigureAwait(false);
                    break;

                case SpinMessage spinMessage:
                    // If there is a messagebox, then there is no smart-ID for reset request
                    StartProfileRequest(PinMsgExecute.GetRequest(spinMessage, p => AcceptPinReset(spinMessage, messageBox!)), spinMessage);
                    break;

                default:
                    await StartFlow(message); // Could be null. Will be treated as invalid.
                    break;
            }
        }

        /// <summary>
        /// Provisioning, certificate import and PIN reset become profile requests. Authentication
        /// and signing go to their own sink methods. Delete and ping run at once without asking
        /// anyone.
        /// </summary>
        public async Task StartFlow(Message message)
        {
            switch (message)
            {
                case NewProfileProvMessage newProfileProvMessage:
                    StartProfileRequest(ProvMsgExecute.GetRequest(newProfileProvMessage, p => AcceptProvisioning(newProfileProvMessage, p)), newProfileProvMessage);
                    break;

                case RenewKeysProvMessage renewKeysProvMessage:
                    StartProfileRequest(ProvMsgExecute.GetRequest(renewKeysProvMessage, p => AcceptRenewKeys(renewKeysProvMessage, p)), renewKeysProvMessage);
                    break;

                case AuthMessage authMessage:
                    // AuthMessage must be a SignMessage, since AcceptAuthSign requires one. Its
                    // case therefore has to come before the SignMessage case, which would
                    // otherwise catch it.
                    var authRequest = SignMsgExecute.GetAuthRequest(authMessage, p => AcceptAuthSign(authMessage, p), () => RejectMessage(authMessage));
                    _linkActivSignals.Authenticate(authRequest);
                    break;

                case SignMessage signMessage:
                    var signRequest = SignMsgExecute.GetSignRequest(signMessage, p => AcceptAuthSign(signMessage, p), () => RejectMessage(signMessage));
                    _linkActivSignals.Sign(signRequest);
                    break;

                case ImportCertMessage impCertMessage:
                    StartProfileRequest(ImportCertMsgExecute.GetRequest(impCertMessage, p => AcceptImportCertificate(impCertMessage, p)), impCertMessage);
                    break;

                case DeleteMessage deleteMessage:
                {
                    // Always delete
                    var deletaReply = await DeleteMsgExecute.Execute(deleteMessage);
                    // The reply goes through Respond directly and not through FinalRespond, so
                    // QuitAfter is not honoured for deletes.
                    var result = await MessageBox.Respond(deleteMessage, deletaReply).ConfigureAwait(true);
                    // A local failure is reported with its own error detail and reason, replacing
                    // the delivery result. When the delete succeeded, the delivery result is
                    // passed on unchanged.
                    if (deletaReply.ResultCode != ErrorDetail.NoError)
                    {
                        var resultCode = new ServiceApiResult(ServiceApiResultCode.Error, deletaReply.ResultCode, deletaReply.Reason);
                        _linkActivSignals.HandleDelete(resultCode);
                    }
                    else
                    {
                        _linkActivSignals.HandleDelete(result);
                    }

                    break;
                }

                case PingMessage pingMessage:
                {
                    // Always send ok
                    var pingReply = PingMsgExecute.Execute(pingMessage);
                    // Same pattern as delete: reply first, then report either the local failure or
                    // the delivery result.
                    var result = await MessageBox.Respond(pingMessage, pingReply).ConfigureAwait(true);
                    if (pingReply.ResultCode != ErrorDetail.NoError)
                    {
                        var resultCode = new ServiceApiResult(ServiceApiResultCode.Error, pingReply.ResultCode, pingReply.Reason);
                        _linkActivSignals.HandlePing(resultCode);
                    }
                    else
                    {
                        _linkActivSignals.HandlePing(result);
                    }

                    break;
                }

                case SpinMessage spinMessage:
                    // If there is a messagebox, then there is no smart-ID for reset request
                    StartProfileRequest(PinMsgExecute.GetRequest(spinMessage, p => AcceptPinReset(spinMessage, GetMessageBox(spinMessage))), spinMessage);
                    break;

                default:
                    // A null message also ends up here and is reported as an invalid request.
                    throw new NotImplementedException($"RequestType: {message?.GetType()}");
            }
        }

        /// <summary>
        /// Runs a card-encoding session step by step. Each command's script is executed, the reply
        /// is sent, the step is signalled, and the next message is polled, until an End command
        /// arrives or an error stops the session.
        /// </summary>
        private async Task HandlePEncode(PEncodeMessage startMessage, /* Not Optional */ MessageBox msgBox)
        {
            if (startMessage.Command != PEncodeMessage.CommandType.Start)
            {
                throw new InvalidOperationException($"A PEncoder session always starts with a 'PEncodeStart' got a '{startMessage.Command}'");
            }

            PEncodeMessage currentMessage = startMessage;
            // Later messages may leave out a script id. For example, an Execute with a null
            // ScriptId runs the script named by the Start message.
            var sessionScriptId = startMessage.ScriptId;

            while (true)
            {
                var reply = await CardEncMsgExecute.Execute(currentMessage.ScriptId ?? sessionScriptId, currentMessage);
                var result = await MessageBox.Respond(currentMessage, reply).ConfigureAwait(true);
                // Any non-Ok delivery ends the whole session. Later commands are not polled, and
                // nothing is rolled back.
                if (result.ResultCode != ServiceApiResultCode.Ok)
                {
                    _linkActivSignals.ReportError("Card encoding error", result);
                    return;
                }

                Log.Info($"Type '{currentMessage.Command}' ResultCode '{result.ResultCode}'");

                switch (currentMessage.Command)
                {
                    case PEncodeMessage.CommandType.Start:
                        _linkActivSignals.PEncodeStart(currentMessage.Description);
                        break;
                    case PEncodeMessage.CommandType.Execute:
                        _linkActivSignals.PEncodeExecute(currentMessage.Description);
                        break;
                    case PEncodeMessage.CommandType.End:
                        _linkActivSignals.PEncodeEnd(currentMessage.Description);

                        // Quit returns at once; the exit happens later on a background task.
                        Quit(TimeSpan.FromSeconds(2)); // Allow the user to see progress states

                        return;
                }

                switch (currentMessage.Command)
                {
                    case PEncodeMessage.CommandType.Start:
                    case PEncodeMessage.CommandType.Execute:
                    {
                        // This poll uses the default timeout, unlike the 11 seconds used for the
                        // first message.
                        var (err, msg) = await msgBox.PollMessageAsync().ConfigureAwait(true);
                        if (err != ErrorDetail.NoError)
                        {
                            _linkActivSignals.ReportError($"Poll next message failed with error code '{err}'");
                            return;
                        }

                        // Only PEncode messages may continue a session. Any other type ends it
                        // with an error report.
                        if (msg is not PEncodeMessage msgPEncode)
                        {
                            _linkActivSignals.ReportError("A card encoding session got the wrong type of message");
                            return;
                        }

                        currentMessage = msgPEncode;
                        continue;
                    }
                }
                // Will never happen
                throw new InvalidOperationException($"Unrecognized PEncode command");
            }
        }

        /// <summary>
        /// Both provisioning kinds share HandleProvRequest and differ only in the IProvTarget
        /// wrapper.
        /// </summary>
        private static async Task<ServiceApiResult> AcceptProvisioning(NewProfileProvMessage msg, IProgress<ProgressState> progress)
        {
            return await HandleProvRequest(new NewProfileProvTarget(msg), progress);
        }

        private static async Task<ServiceApiResult> AcceptRenewKeys(RenewKeysProvMessage msg, IProgress<ProgressState> progress)
        {
            return await HandleProvRequest(new RenewKeysProvTarget(msg), progress);
        }

        /// <summary>
        /// Handles provisioning in two phases. Handle(ProvMessage) creates and sends the keys and
        /// waits for the certificate, then Handle(ImportCertMessage) installs it. Disposal rolls
        /// the target back unless the second phase got through Finalize.
        /// </summary>
        private sealed class ProvMessageHandler : IAsyncDisposable
        {
            private IProvTarget _target;
            private IProgress<ProgressState> _progress;
            private KeyManager? _keys;
            /// <summary>
            /// Set by a completed Finalize or by the first disposal, so rollback runs at most once
            /// and never after success.
            /// </summary>
            private bool _finalized;

            public ProvMessageHandler(IProvTarget _target, IProgress<ProgressState> _progress)
            {
                this._target = _target;
                this._progress = _progress;
            }

            public async ValueTask DisposeAsync()
            {
                if (_finalized) 
                {
                    return;
                }

                _finalized = true;

                _progress.Report(ProgressState.ProvisionRollback);

                Log.Warn("Rolling back profile provisioning");

                await _target.Rollback(_keys!);
            }

            /// <summary>
            /// The steps are in a fixed order: initialize the target, get its key manager, create
            /// keys signed for this message, build the target's payload, sign it for the
            /// provisioning message, send it, and then wait for the certificate message.
            /// </summary>
            public async Task<ImportCertMessage> Handle(ProvMessage provMsg)
            {
                await _target.Initialize(_progress);

                _keys = await _target.GetKeyManager();

                var MessageBox = new MessageBox(_target.Profile.BoxUri, _target.Profile.Token);

                _progress.Report(ProgressState.CreatingKey);

                var signedKeys = await ProvMsgExecute.CreateKeys(_keys, provMsg, _target.Profile);

                var payload = _target.CreateResponsePayload(signedKeys);

                var sig = ProvMsgExecuteResponse.SignResponseWithIdmKey(payload.Payload, provMsg);

                _progress.Report(ProgressState.WaitingForServerRequestResponse);

                var result = await MessageBox.Respond(provMsg, MessageResponse.CreateSuccessResponse(sig));
                // Only an Error result stops the flow. It is thrown as ServerSideErrorException, so
                // HandleProvRequest returns that result without sending a second error reply;
                // disposal still rolls back.
                if (result.ResultCode == ServiceApiResultCode.Error)
                {
                    throw new ServerSideErrorException(result);
                }

                // Waits for the certificate message that starts the second phase.
                return await MessageBox.GetNextMessage<ImportCertMessage>();
            }

            /// <summary>
            /// Deletes the preactivation keys listed in the certificate after the new keys are
            /// installed. Only a Finalize that returns normally marks the handler done; a failure
            /// in any earlier step still leads to rollback on disposal.
            /// </summary>
            public async Task Handle(ImportCertMessage certMsg)
            {
                _progress.Report(ProgressState.InstallingCertificate);

                await ProvMsgExecute.InstallKeys(_keys!, certMsg, _target.Profile);

                foreach (var c in certMsg.Certs.Where(r => r.IsPreactivationKey))
                {
                    Log.Info("Deleting PREACTIVATION key: " + c.KeyId);

                    await _keys!.DeletePreactivationKey(c.KeyId);
                }

                await _target.Finalize(_keys!);

                _finalized = true;
            }
        }

        /// <summary>
        /// Keeps PIN caching open for the whole flow. msgInfo tracks which message an error reply
        /// answers: first the provisioning message, and once the certificate message has arrived,
        /// that message.
        /// </summary>
        private static async Task<ServiceApiResult> HandleProvRequest(IProvTarget target, IProgress<ProgressState> progress)
        {
            Log.Info("Profile request accepted.");

            using var cachePins = PinAdmin.CachePins();

            ServiceApiResult serviceApiResult;

            ImportCertMessage? certMsg = null;

            IMessageRespondInfo msgInfo = target.ProvMessage;

            try
            {
                // This using scope ends with the try block. Rollback therefore finishes before
                // either catch block runs or sends an error reply.
                await using var handler = new ProvMessageHandler(target, progress);

                // The CP needs a reference to the IMessageRespondInfo instance which was
                // made by the messagebox polling. This instance has the key needed for
                // encryption if the incoming request was encrypted.

                certMsg = await handler.Handle(target.ProvMessage);

                msgInfo = certMsg; // If this is non-null, the next respond will complete the flow and fail, if fatal

                await handler.Handle(certMsg);

                progress.Report(ProgressState.WaitingForServerRequestResponse);

                // The success reply answers the certificate message and may schedule exit through
                // FinalRespond.
                serviceApiResult = await FinalRespond(certMsg, MessageResponse.Success());
            }
            catch (ServerSideErrorException e)
            {
                // The server has already reported this error, so it is returned without another
                // reply.
                serviceApiResult = e.Result;
            }
            catch (Exception e)
            {
                //
                // Exceptions here will just be sent to the server as request responses.
                // The server must decide whether or not they are fatal.
                //
                // The expectation is that all errors occurring in the Provisioning flow are
                // non-fatal until the point where we call ImportCertificate, commit keys and save the
                // profile at the CP. We believe that is an atomic operation and is the
                // only viable candidate for implementing a fatal error. All other candidates must be rolled back.
                //
                Log.Error("Error handling request", e);
                // A ServiceApiException keeps its own error detail; any other exception is
                // reported as ErrorInExecute. The full exception text is sent as the reason.
                serviceApiResult = ServiceApiResult.NewError(((e as ServiceApiException)?.Result?.ErrorDetail ?? ErrorDetail.ErrorInExecute), e.ToString());
                // The delivery result of this error reply is ignored. The caller gets the locally
                // built error.
                await MessageBox.Respond(msgInfo, MessageResponse.Error(serviceApiResult));
            }

            return serviceApiResult;
        }

        /// <summary>
        /// Any result other than Error, not just Ok, lets QuitIfRequested run. A failed delivery
        /// leaves the application running.
        /// </summary>
        internal static async Task<ServiceApiResult> FinalRespond(Message message, MessageResponse reply)
        {
            var res = await MessageBox.Respond(message, reply);
            if (res.ResultCode != ServiceApiResultCode.Error)
            {
                QuitIfRequested(message);
            }

            return res;
        }

        internal static void QuitIfRequested(Message message)
        {
            if (message.QuitAfter)
            {
                Quit(message.QuitAfterDelayTime);
            }
        }

        /// <summary>
        /// Runs on a background task so the caller is not blocked while it waits. After the delay,
        /// AppGlobals ends the application.
        /// </summary>
        private static void Quit(TimeSpan delay)
        {
            Task.Run(() =>
            {
                Log.Info($"Will exit application in {delay.TotalSeconds} seconds");
                Task.Delay(delay).Wait();
                AppGlobals.Current.ApplicationExit();
            });
        }

        /// <summary>
        /// The box comes from the caller: either the one the message was polled from, or the one
        /// GetMessageBox found in stored profiles.
        /// </summary>
        private static Task<ServiceApiResult> AcceptPinReset(SpinMessage msg, MessageBox box)
        {
            Log.Info($"Pin reset accepted.");

            return PinMsgExecute.Execute(msg, box);
        }

        private static async Task<ServiceApiResult> AcceptAuthSign<T>(T msg, CertificateInformationModel cert) where T : SignMessage
        {
            Log.Info($"{typeof(T)} accepted.");

            // The key used for signing is chosen from the key information of the certificate the
            // user picked.
            var reply = await SignMsgExecute.Execute(msg, cert, new KeyAccessor(cert.KeyInformation));

            // The reply is sent, and may trigger exit, even when execution failed.
            var result = await FinalRespond(msg, reply);

            // A failed execution is reported as Error even if the reply was delivered, so the
            // caller sees the local failure and not the delivery result.
            return reply.ResultCode == ErrorDetail.NoError ? result : new ServiceApiResult(ServiceApiResultCode.Error, reply.ResultCode, reply.Reason);
        }

        /// <summary>
        /// Caches PINs only while the import runs, then ends like the sign flow.
        /// </summary>
        private static async Task<ServiceApiResult> AcceptImportCertificate(ImportCertMessage msg, IProgress<ProgressState> progress)
        {
            Log.Info("Import certificate accepted.");

            using var pinCacheScope = PinAdmin.CachePins();

            progress.Report(ProgressState.InstallingCertificate);

            var reply = await ImportCertMsgExecute.Execute(msg);

            var result = await FinalRespond(msg, reply);

            // As in AcceptAuthSign, a local failure wins over the delivery result.
            return reply.ResultCode == ErrorDetail.NoError ? result : new ServiceApiResult(ServiceApiResultCode.Error, reply.ResultCode, reply.Reason);
        }

        private void StartProfileRequest(ProfileRequest req, Message message)
        {
            // Every profile request gets a reject action that answers the server with
            // UserCanceled "Rejected".
            req.RejectFun = () => RejectMessage(message);
            // RejectFun is set before the request is handed over, so the sink can reject it at any
            // time.
            _linkActivSignals.HandleProfileRequest(req);
        }

        /// <summary>
        /// The rejection goes through FinalRespond, so a rejection that is delivered still honours
        /// QuitAfter.
        /// </summary>
        private static Task<ServiceApiResult> RejectMessage(Message message)
        {
            Log.Info($"Request rejected.");

            var response = MessageResponse.CreateErrorResponse(ErrorDetail.UserCanceled, "Rejected");

            return FinalRespond(message, response);
        }
    }
}
