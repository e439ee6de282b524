/*
 * Builds the eXTra transport request (version Item14, profile DeuevGkv14) that carries data of
 * type Meldung for one Mandant. Create checks that all transmissions share a single Mandant and
 * passes its Absender to CreateFile. CreateFile writes a transport header addressed to the
 * handler's fixed receiver and adds one package per transmission. Each package comes from
 * CreatePackageRequest, which encrypts the file bytes for the receiver named in the file, using
 * the certificate store of the handler's session. It then enforces the test-mode setting,
 * describes the payload in plug-ins and places the encrypted bytes in the body.
 */
using System;
using System.Linq;
using Quanedex.Common;
using Quanedex.Common.OSTC;
using Quanedex.Entities;
using Eve.Crypt;
using Eve.MeldeDaten;
using Eve.MeldeDaten.Abtractions;
using ExtraStandard;
using ExtraStandard.Extra14;
using ExtraStandard.GkvKomServer;
using Eve.Uebertragung.ExtraSvMeldung;

namespace Eve.Uebertragung.Gkv.Messages
{
    public class GkvMessageDataSupply
    {        
        /// <summary>
        /// Supplies the Session that Encrypt uses to open the certificate store.
        /// </summary>
        public GkvTransferMethodHandler Handler { get; }

        public GkvMessageDataSupply( GkvTransferMethodHandler handler )
        {
            Handler = handler;
        }

        /// <summary>
        /// Looks up the receiver's certificate by its Betriebsnummer and the sender's own
        /// certificate by absender.Betriebsnummer, both from an OstcCertStore over the handler
        /// session. It then passes the data and both certificates to CryptSv.EncryptMessage. A
        /// missing receiver certificate raises InvalidOperationException before any encryption
        /// happens.
        /// </summary>
        private byte[] Encrypt( AbsenderOnlineversand absender, byte[] data, string targetId )
        {
            var store = new OstcCertStore( Handler.Session, absender );

            var targetCert = store.GetCertificate( ReceiverId.FromBnr( targetId ) );

            if ( targetCert == null )
            {
                throw new InvalidOperationException(
                    $"Für den Empfänger {targetId} ist kein Zertifikat hinterlegt. Ist die Liste der Annahmestellen-Zertifikate aktuell?" );
            }

            var ownCert = store.GetCertificate( SenderId.FromId( absender.Betriebsnummer ) );

            var message = CryptSv.EncryptMessage( data, targetCert, ownCert );
            return message;
        }

        private PackageRequestType CreatePackageRequest( AbsenderOnlineversand absender, TransmissionInfo transmissionInfo )
        {
            var targetIdentifier = transmissionInfo.ReceiverName;
            var transmission = transmissionInfo.Transmission;
            var inputData = transmissionInfo.File;

            var inputDataBytes = inputData.Data;

            // Encryption runs before the test-mode check, so a missing receiver certificate is
            // reported even for a send the check would reject. The same EmpfaengerBetriebsnummer
            // addresses the package receiver below, so the certificate matches the header.
            var encryptedData = Encrypt(absender, inputDataBytes, inputData.EmpfaengerBetriebsnummer);

            // While the system is set to send test data, only transmissions whose MeldeDaten carry
            // TestMerker pass, and a live transmission throws.
            if ( DConfiguration.SysSendTestData && !transmission.MeldeDaten.TestMerker )
                throw  new InvalidOperationException( "Im Test-Modus können keine Echtsendungen versandt werden!" );

            // The eXTra test indicator is a separate setting, independent of the check above.
            var testIndicator = DConfiguration.SysSendExtraTestMessage
                ? ExtraTestIndicator.Process
                : ExtraTestIndicator.NoTest;

            // Uses the header record of a MessageInfo when it has exactly one. None, a null list
            // or a file that is not a MessageInfo gives null, and more than one makes
            // SingleOrDefault throw InvalidOperationException.
            var voszInfo = ( inputData as MessageInfo )?.Vorlaufsaetze?.SingleOrDefault();

            // Sender ID and name come from the header record when present, else from the absender.
            // The fallback name joins Name1 and Name2 and trims, so a null or empty Name2 leaves
            // just Name1. Each package gets a fresh GUID request ID and a local DateTime.Now
            // timestamp.
            var request = new PackageRequestType
            {
                // ReSharper disable StringLiteralTypo
                PackageHeader = new PackageRequestHeaderType
                {
                    // ReSharper restore StringLiteralTypo
                    TestIndicator = testIndicator,
                    Sender = new SenderType
                    {
                        SenderID = new ClassifiableIDType
                        {
                            // ReSharper disable StringLiteralTypo
                            Value = voszInfo?.BetriebsnummerAbsender ?? absender.Betriebsnummer
                            // ReSharper restore StringLiteralTypo
                        },
                        Name = new TextType
                        {
                            Value = voszInfo?.NameAbsender ?? $"{absender.Name1} {absender.Name2}".Trim()
                        }
                    },
                    Receiver = new ReceiverType
                    {
                        ReceiverID = new ClassifiableIDType
                            {
                                Value = inputData.EmpfaengerBetriebsnummer
                            },
                        Name = new TextType
                        {
                            Value = targetIdentifier
                        }
                    },
                    RequestDetails = new RequestDetailsType
                    {
                        RequestID = new ClassifiableIDType
                        {
                            Value = System.Guid.NewGuid().ToString()
                        },
                        TimeStamp = DateTime.Now,
                        TimeStampSpecified = true,
                        Procedure = TransferUtilities.GetPackageProcedure( inputData ),
                        DataType = DataType,
                        Scenario = ExtraScenario.RequestWithAcknowledgement
                    }
                },
                // ReSharper disable StringLiteralTypo / StringLiteralTypo
                PackagePlugIns = new AnyPlugInContainerType
                {
                    Any = new object[]
                    {
                        new ContactsType
                        {
                            // The contacts plug-in lists the sender's email as the single MBX
                            // endpoint.
                            version = ContactsTypeVersion.Item14,
                            versionSpecified = true,
                            SenderContact = new []
                            {
                                new ContactType
                                {
                                    Endpoint = new []
                                    {
                                        new EndpointType
                                        {
                                            type = EndpointTypeType.MBX,
                                            Value = absender.Email
                                        }
                                    }
                                }
                            }
                        },
                        new DataTransformsType
                        {
                            Compression = new[]
                            {
                                new CompressionType
                                {
                                    // No compression is applied, so step 1 reports the plain
                                    // length as both input and output; for a 1000-byte file both
                                    // read "1000".
                                    order = "1",
                                    Algorithm = new CompressionAlgorithmType
                                    {
                                        id = ExtraCompression.None
                                    },
                                    InputData = new DataType
                                    {
                                        bytes = inputDataBytes.Length.ToString()
                                    },
                                    OutputData = new DataType
                                    {
                                        bytes = inputDataBytes.Length.ToString()
                                    }
                                }
                            },
                            Encryption = new[]
                            {
                                new EncryptionType
                                {
                                    // Step 2 takes that unchanged plain length as input and
                                    // reports the encrypted length as output, for example "1000"
                                    // in and the encryptedData length out, with the algorithm
                                    // declared as PKCS#7.
                                    order = "2",
                                    Algorithm = new EncryptionAlgorithmType
                                    {
                                        id = ExtraEncryption.Pkcs7
                                    },
                                    InputData = new DataType
                                    {
                                        bytes = inputDataBytes.Length.ToString()
                                    },
                                    OutputData = new DataType
                                    {
                                        bytes = encryptedData.Length.ToString()
                                    }
                                }
                            }
                        },
                        new DataSourceType
                        {
                            DataContainer = new DataContainerType
                            {
                                type = ExtraContainerType.File,
                                // ReSharper disable StringLiteralTypo
                                encoding = "I1",
                                // ReSharper restore StringLiteralTypo
                                name = inputData.GetMessageId(),
                                created = inputData.Erstellungsdatum,
                                createdSpecified = true
                            }
                        }
                    }
                },
                PackageBody = new PackageRequestBodyType
                {
                    Items = new object[]
                    {
                        new DataType1
                        {
                            // The body carries the encrypted bytes, not the plain data whose
                            // length the plug-ins report.
                            Item = new Base64CharSequenceType
                            {
                                Value = encryptedData
                            }
                        }
                    }
                }
                // ReSharper restore StringLiteralTypo / StringLiteralTypo
            };

            return request;
        }

        /// <summary>
        /// Data type written into the request details of every package.
        /// </summary>
        private static readonly string DataType = ExtraDataType.Meldung;

        /// <summary>
        /// The transport header uses only Name1 as the sender name, unlike the package header. It
        /// addresses the handler's fixed ReceiverID and ReceiverName and takes product and
        /// manufacturer from ExtraSvKonfig. The packages are selected lazily and built when ToArray
        /// runs, so encryption and test-mode errors surface from this call.
        /// </summary>
        private TransportRequestType CreateFile( AbsenderOnlineversand absender, System.Collections.Generic.IEnumerable<TransmissionInfo> transmissionInfos )
        {
            var request = new TransportRequestType
            {
                // ReSharper disable StringLiteralTypo / StringLiteralTypo
                version = SupportedVersionsType.Item14,
                profile = ExtraProfile.DeuevGkv14,
                TransportHeader = new TransportRequestHeaderType
                {
                    Sender = new SenderType
                    {
                        SenderID = new ClassifiableIDType { Value = absender.Betriebsnummer },
                        Name = new TextType { Value = absender.Name1 }
                    },
                    Receiver = new ReceiverType
                    {
                        ReceiverID = new ClassifiableIDType { Value = GkvTransferMethodHandler.ReceiverID },
                        Name = new TextType { Value = GkvTransferMethodHandler.ReceiverName }
                    },
                    RequestDetails = new RequestDetailsType
                    {
                        RequestID = new ClassifiableIDType { Value = System.Guid.NewGuid().ToString() },
                        TimeStamp = DateTime.Now,
                        TimeStampSpecified = true,
                        Application = new ApplicationType
                        {
                            Product = new TextType { Value = ExtraSvKonfig.Product },
                            Manufacturer = ExtraSvKonfig.Manufacturer
                        },
                        Scenario = ExtraScenario.RequestWithAcknowledgement
                    }
                },
                TransportBody = new TransportRequestBodyType
                {
                    Items = transmissionInfos.Select( x => this.CreatePackageRequest( absender, x ) ).Cast<IExtraComponent>().ToArray()
                }
                // ReSharper restore StringLiteralTypo / StringLiteralTypo
            };

            return request;
        }

        /// <summary>
        /// Distinct compares the Mandant values with their default equality. An empty sequence
        /// passes this check, and First then throws InvalidOperationException. The sequence is
        /// enumerated again by First and by CreateFile.
        /// </summary>
        public TransportRequestType Create( System.Collections.Generic.IEnumerable<TransmissionInfo> transmissionInfos )
        {
            if ( transmissionInfos.Select( x => x.Mandant ).Distinct().Count() > 1 )
                throw new TransferProtocolException( "Es dürfen nur Daten für einen Mandanten auf einmal versandt werden." );

            // The first Mandant's Absender is the sender for the transport header and for every
            // package.
            var mandant = transmissionInfos.Select( x => x.Mandant ).First();
            return CreateFile( mandant.Absender, transmissionInfos );
        }
    }
}
