/*
 * Builds the eXTra 1.3 acknowledge request that confirms receipt of processing results at euBP.
 * Create checks that all feedback belongs to one Mandant and turns the distinct tracking IDs into
 * a ConfirmationOfReceipt query. It validates the serialized query. CreateFile then wraps that
 * query in a transport request from the Mandant's sender to the euBP receiver, which is serialized
 * and validated as a whole. The returned DataRequestInfo carries the Mandant, the transport object
 * and both serialized forms.
 */
using Quanedex.Common.OSTC;
using Quanedex.Entities;
using Eve.MeldeDaten;
using Eve.Uebertragung.Extra13;
using Eve.Uebertragung.ExtraSvMeldung;
using ExtraStandard;
using ExtraStandard.EuBP;
using ExtraStandard.EuBP.Extra13.Validation;
using ExtraStandard.Extra13;
using ExtraStandard.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eve.Uebertragung.EuBp.Messages
{
    public class EuBpMessageDataAcknowledge : IEuBpMessage
    {
        public EuBpTransferMethodHandler Handler { get; }

        public EuBpMessageDataAcknowledge(EuBpTransferMethodHandler handler)
        {
            Handler = handler;
        }

        /// <summary>
        /// Each call gets a new GUID as request ID and the local time as timestamp. Procedure, data
        /// type and scenario mark the request as a euBP receipt confirmation awaiting
        /// acknowledgement.
        /// </summary>
        private TransportRequestType CreateFile(AbsenderOnlineversand absender, ConfirmationOfReceiptType query, byte[] queryData)
        {
            return new TransportRequestType
            {
                version = SupportedVersionsType.Item13,
                profile = EuBpConstants.Profile,
                TransportHeader = new TransportRequestHeaderType
                {
                    Sender = new SenderType
                    {
                        SenderID = new ClassifiableIDType
                        {
                            Value = absender.Betriebsnummer
                        },
                        Name = new TextType
                        {
                            Value = absender.Name1
                        }
                    },
                    Receiver = new ReceiverType
                    {
                        ReceiverID = new ClassifiableIDType
                        {
                            Value = EuBpTransferMethodHandler.ReceiverID
                        },
                        Name = new TextType
                        {
                            Value = ExtraReceiverName.EuBP
                        }
                    },
                    RequestDetails = new RequestDetailsType
                    {
                        RequestID = new ClassifiableIDType
                        {
                            Value = Guid.NewGuid().ToString()
                        },
                        Application = new ApplicationType
                        {
                            Product = new TextType
                            {
                                Value = ExtraSvKonfig.Product
                            },
                            Manufacturer = ExtraSvKonfig.Manufacturer
                        },
                        TimeStamp = DateTime.Now,
                        TimeStampSpecified = true,
                        Procedure = ExtraStandard.EuBP.ExtraTransportProcedure.EuBP,
                        DataType = ExtraStandard.ExtraDataType.ConfirmationOfReceipt,
                        Scenario = ExtraScenario.RequestWithAcknowledgement
                    }
                },
                TransportBody = new TransportRequestBodyType
                {
                    Items = new object[1]
                    {
                        new DataType1
                        {
                            // The query object itself becomes the single Any element of the body,
                            // so it is serialized again inside the transport request.
                            Item = new ElementSequenceType
                            {
                                Any = new object[1]
                                {
                                    query
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Tracking IDs are deduplicated, so each one is confirmed once. Example: feedback with IDs
        /// A, A and B gives two ResponseID values, A and B.
        /// </summary>
        private ConfirmationOfReceiptType CreateQuery(IEnumerable<EveServerFeedback> ackRequests)
        {
            return new ConfirmationOfReceiptType
            {
                PropertySet = new PropertySetType
                {
                    name = ExtraPropertySetName.ResponseID,
                    type = XSDPrefixedTypeCodes1.xs_String,
                    Value = (from x in (from x in ackRequests
                                        select x.TrackingId).Distinct()
                             select new ExtraStandard.Extra13.ValueType
                             {
                                 Value = x
                             }).ToArray()
                }
            };
        }

        /// <summary>
        /// Validates twice: the query alone as AcknowledgeProcessingResultQuery, then the whole
        /// transport as AcknowledgeProcessingResult.
        /// </summary>
        public DataRequestInfo Create(IReadOnlyCollection<EveServerFeedback> ackRequests)
        {
            // Mandants are compared by Id here. An empty collection passes this check, and First
            // below then throws InvalidOperationException.
            if ((from x in ackRequests
                 select x.Mandant.Id).Distinct().Count() > 1)
            {
                throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");
            }
            Quanedex.Entities.Mandant messageInfo = ackRequests.First().Mandant;
            ConfirmationOfReceiptType query = CreateQuery(ackRequests);
            byte[] array = query.Serialize();
            new EuBPValidator(ExtraMessageType.AcknowledgeProcessingResultQuery, ExtraTransportDirection.Request, false).Validate(array);
            TransportRequestType transportRequestType = CreateFile(messageInfo.Absender, query, array);
            byte[] array2 = transportRequestType.Serialize();
            new EuBPValidator(ExtraMessageType.AcknowledgeProcessingResult, ExtraTransportDirection.Request, false).Validate(array2);
            return new DataRequestInfo(messageInfo, transportRequestType, array2, array);
        }
    }
}
