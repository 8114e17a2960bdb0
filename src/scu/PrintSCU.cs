/*
 * Runs a DICOM print job as a service class user. Print opens one association and proposes the
 * chosen meta class, the UID ...5.1.1.14 class and, for the default meta class only, the
 * Presentation LUT class. It then creates the film session, an optional LUT, each film box and its
 * image boxes, prints the session, tracks the job and deletes the film boxes and session. Tracking
 * follows the trackingServiceOption setting: it either polls with N-GET, or waits on m_mutex until
 * DoNEventReport sees a Done or Failure job event and DoAfterRsp pulses the monitor. The static
 * printer and queue methods each open and close their own short association.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;
using RenbeBex;
using RenbeBex.data;
using RenbeBex.dict;
using RenbeBex.net;
using RenbeBex.util;
using LansaNix;
namespace RenbeBex.scu
{
	/// <summary>
	/// Acts as the requester for print operations and also as the handler for N-EVENT-REPORT
	/// requests that the printer sends back on the same association, through the DoNEventReport and
	/// DoAfterRsp overrides.
	/// </summary>
	public sealed class PrintSCU : DcmServiceBase
	{
		/// <summary>
		/// Monitor shared by the waits in Print and the PulseAll in DoAfterRsp. A wait ends early
		/// only when DoAfterRsp pulses this same object.
		/// </summary>
		private object m_mutex = new object();
		
		/// <summary>
		/// Passed to SCU.Open only by Print, so only the print association routes incoming event
		/// reports to this instance. The static methods open with a null registry.
		/// </summary>
		private DcmServiceRegistry services = af.NewDcmServiceRegistry();

		/// <summary>
		/// Upper bound in milliseconds for each Monitor.Wait on m_mutex, read from configuration
		/// with 300000 (five minutes) as the default.
		/// </summary>
		private int waitNEventReportTimeout = Convert.ToInt32(Settings.ConfigurationSettings("waitNEventReportTimeout", 300000));
		/// <summary>
		/// Selects job tracking after the print action. "PrintJob.NGet" polls the job,
		/// "PrintJob.NEventReport" waits for event reports, and any other value skips tracking and
		/// deletes the film boxes and session straight away.
		/// </summary>
		private string trackingServiceOption = Convert.ToString(Settings.ConfigurationSettings("trackingServiceOption", "PrintJob.NEventReport"));
		
		private static AssociationFactory af = AssociationFactory.Instance;
		
		private static DcmObjectFactory dof = DcmObjectFactory.Instance;
		
		/// <summary>
		/// Milliseconds slept after each job-status poll and after each wait pass in the
		/// event-report loop.
		/// </summary>
		private static int queryStatusPeriod = 1000;

		/// <summary>
		/// Lets the N-GET polling loop stop before DONE or FAILURE when cleared. Being static, it
		/// applies to every instance.
		/// </summary>
		private static bool waitForJobTermination = true;

		/// <summary>
		/// Set when a printer-class (...5.1.1.16) event report arrives and cleared by DoAfterRsp.
		/// While it is set, Print's finally block waits on m_mutex before closing the association.
		/// </summary>
		private static bool nEventReport = false;

		/// <summary>
		/// Set by DoNEventReport on a Done or Failure job event. Print resets it at the start of
		/// each job and loops on it in event-report mode. It is static, so all instances share one
		/// flag.
		/// </summary>
		private static bool endPrinting = false;

		public PrintSCU()
		{
			// Registers this instance as the handler for these two classes so their N-EVENT-REPORT
			// requests reach DoNEventReport.
			this.services.Bind("1.2.840.10008.5.1.1.14", this);
			this.services.Bind("1.2.840.10008.5.1.1.16", this);
		}

		private static int QueryStatusPeriod
		{
			get
			{
				return PrintSCU.queryStatusPeriod;
			}
			set
			{
				PrintSCU.queryStatusPeriod = value;
			}
		}

		private static bool WaitForJobTermination
		{
			get
			{
				return PrintSCU.waitForJobTermination;
			}
			set
			{
				PrintSCU.waitForJobTermination = value;
			}
		}

		/// <summary>
		/// Uses "1.2.840.10008.5.1.1.9" as the meta class. Only that class also gets a Presentation
		/// LUT context proposed in the overload below.
		/// </summary>
		public IDicomServiceStatus Print(DICOMConnection pConnection, IFilmSession pFilmSession)
		{
			return this.Print(pConnection, pFilmSession, "1.2.840.10008.5.1.1.9");
		}

		/// <summary>
		/// Returns the association status if the association is not accepted. Otherwise it returns
		/// the status of the print action, or the failing step's status when a DIMSE step reports
		/// non-success. Exceptions of any other kind are logged and rethrown after the association
		/// is closed.
		/// </summary>
		public IDicomServiceStatus Print(DICOMConnection pConnection, IFilmSession pFilmSession, string pSOPClassUID)
		{
			
			// Becomes true only once the LUT has been created (or answered with 0xB605). Each film
			// box then gets a reference to that LUT before it is created.
			bool bContentLut = false;
            
			if (pConnection.remoteAET == null) throw new ArgumentNullException("Connection.remoteAET");
			if (pConnection.localAET == null) throw new ArgumentNullException("Connection.localAET");
			if (pFilmSession == null) throw new ArgumentNullException("FilmSession");
			if (pSOPClassUID == null) throw new ArgumentNullException("SOPClassUID");
			
			Logator.Info("SOPClassUID " + pSOPClassUID);
			// A DONE or FAILURE event of an earlier job does not end this one.
			endPrinting = false;

			Association assoc;
			ActiveAssociation activeAssoc;
			Socket socket;
			// Contexts are proposed in order: the meta class first, then the job class, then the
			// LUT class. Each gets the next id from NextPCID and offers only Implicit VR Little
			// Endian.
			AAssociateRQ rq = af.NewAAssociateRQ();
			int pcid = rq.NextPCID();
			rq.CalledAET = pConnection.remoteAET;
			rq.CallingAET = pConnection.localAET;
			rq.MaxPduLength = 16 * Const.KB;
			rq.AddPresContext(af.NewPresContext(pcid, pSOPClassUID, new string[]{UIDs.ImplicitVRLittleEndian}));
			pcid = rq.NextPCID();
			rq.AddPresContext(af.NewPresContext(pcid, "1.2.840.10008.5.1.1.14", new string[]{UIDs.ImplicitVRLittleEndian}));
			if (pSOPClassUID == "1.2.840.10008.5.1.1.9")
			{
				pcid = rq.NextPCID();
				rq.AddPresContext(af.NewPresContext(pcid, "1.2.840.10008.5.1.1.23", new string[]{UIDs.ImplicitVRLittleEndian}));
			}
			// Passing this.services here lets event reports received on this association reach
			// this instance's handlers while the job runs.
			IDicomServiceStatus status = SCU.Open(pConnection, rq, out activeAssoc, out assoc, out socket, this.services);
			// When the association status is not an accepted AcseStatus, no request is sent and
			// that status falls through to the final return unchanged.
			if (status is AcseStatus && ((AcseStatus) status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)
			{
			    // The print steps use the presentation context accepted for the meta class, not
			    // the one originally proposed; none is accepted when the printer refused it.
			    PresContext metaContext = activeAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian);
			    pcid = metaContext == null ? -1 : metaContext.pcid();
                					
				if (metaContext == null || activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
				{
					Logator.Fatal("Association rejected to send Print-SCU");
					SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
					return new AcseStatus(AcseStatus.REJECTED_ASSOCIATION, "Association rejected to send Print-SCU. Presentations context haven't been accepted");
				}
				
				Logator.Info("Association accepted to send Print-SCU");
				// Strict order is needed: the session must exist before film boxes, each film box
				// before its image boxes, and all of them before the print action and the
				// deletions.
				try
				{
					Dimse rspDimse = CreateFilmSession(activeAssoc, pFilmSession, pSOPClassUID);
					// A non-success status is raised as DimseNException so the catch below turns
					// it into the returned status without sending any further requests.
					if (rspDimse.Command.Status != Status.Success)
					{
						throw new DimseNException(new DimseNStatus(rspDimse));
					}
					if (pFilmSession.PresentationLut != null)
					{
						if (pSOPClassUID == "1.2.840.10008.5.1.1.9")
						{
							if (activeAssoc.Association.GetAcceptedPresContext(
							       "1.2.840.10008.5.1.1.23", UIDs.ImplicitVRLittleEndian)
                                != null)
							{
								if (activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
								{
									Logator.Info("Optional PresentationLut not supported");
								}
								else
								{
									rspDimse = CreatePresentationLut(activeAssoc, pFilmSession.PresentationLut);
									if (rspDimse.Command.Status != Status.Success)
									{
										// Status 0xB605 is accepted alongside success. bContentLut
										// is still set, so the film boxes will reference the LUT.
										if (rspDimse.Command.Status != 0xB605)
										{
											throw new DimseNException(new DimseNStatus(rspDimse));
										}
									}
									bContentLut = true;
								}
							}
						}
					}
					// For each film box, the LUT reference is appended first, then the box is
					// created. Its image boxes are then set in order, using the film box dataset
					// returned by the printer.
					IEnumerator enumFilmBoxes = pFilmSession.FilmBoxes;
					while (enumFilmBoxes.MoveNext())
					{
						IFilmBox filmBox = (IFilmBox) enumFilmBoxes.Current;
						if(bContentLut)
						{
							appendPresentationLutToFilmBox(filmBox, pFilmSession.PresentationLut);
						}
						rspDimse = CreateFilmBox(activeAssoc, filmBox, pSOPClassUID);
						if (rspDimse.Command.Status != Status.Success)
						{
							throw new DimseNException(new DimseNStatus(rspDimse));
						}
						// The film box creation response holds the image box references that
						// SetImageBox looks up by position.
						Dataset curFilmBox = rspDimse.Dataset;
						// Image positions are 1-based and restart at 1 for each film box.
						// SetImageBox turns position n into item n-1.
						int imagePosition = 1;
						IEnumerator enumImageBoxes = filmBox.ImageBoxes;
						while (enumImageBoxes.MoveNext())
						{
							IImageBox imageBox = (IImageBox) enumImageBoxes.Current;
							rspDimse = SetImageBox(activeAssoc, imagePosition, imageBox, curFilmBox, pSOPClassUID);
							if (rspDimse.Command.Status != Status.Success)
							{
								throw new DimseNException(new DimseNStatus(rspDimse));
							}
							imagePosition++;
						}
						// The counter has already moved past the last image box, so a film box
						// with two image boxes logs 3.
						Logator.Info("images: " + imagePosition);
					}
					rspDimse = PrintFilmSession(activeAssoc, pFilmSession, pSOPClassUID);
					// The print action's status becomes the result before it is checked. A later
					// failing delete or poll replaces it through the catch.
					status = new DimseNStatus(rspDimse);
					if (rspDimse.Command.Status != Status.Success)
					{
						throw new DimseNException(new DimseNStatus(rspDimse));
					}
					// Tracking and deletion run only if the ...5.1.1.14 context was accepted.
					// Otherwise the method returns right after the print action and deletes
					// nothing.
					if (activeAssoc.Association.GetAcceptedPresContext(
				        "1.2.840.10008.5.1.1.14", UIDs.ImplicitVRLittleEndian)
                        != null)
					{
					    pcid = activeAssoc.Association.GetAcceptedPresContext(
				        "1.2.840.10008.5.1.1.14", UIDs.ImplicitVRLittleEndian).pcid();
                					
						if (activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
						{
							Logator.Warning("Print Job SOPClass not suported by printer");
						}
						else
						{
							Logator.Info("Print Job init...");
							// The print action's response dataset is where the job's instance UID
							// comes from when polling.
							Dataset rspAttrs = rspDimse.Dataset;
							if (this.trackingServiceOption == "PrintJob.NGet")
							{
								if (rspAttrs != null)
								{
									string sopInstanceUid = null;
									// The job reference is read from the 0x21200070 item when
									// present, and from the 0x21000500 item otherwise. The UID
									// used is 0x00081155 in that item.
									if (rspAttrs.Contains(0x21200070L))
									{
										sopInstanceUid = rspAttrs.GetItem(0x21200070L).GetString(0x00081155L);
									}
									else
									{
										sopInstanceUid = rspAttrs.GetItem(0x21000500L).GetString(0x00081155L);
									}
									Dimse jobStatusRsp = GetJobStatus(activeAssoc, sopInstanceUid);
									if (jobStatusRsp.Command.Status != Status.Success)
									{
										throw new DimseNException(new DimseNStatus(jobStatusRsp));
									}
									Dataset jobAttrs = jobStatusRsp.Dataset;
									if (jobAttrs != null)
									{
										// The first status comes from the N-GET above. If it is
										// null, the loop and the deletions below are both skipped.
										string executionStatus = jobAttrs.GetString(0x21000020L);
										Logator.Info("Can get Print Job Sop Instance");
										// Example: the first read gives PENDING. The loop polls
										// and gets PRINTING, sleeps one second, polls again and
										// gets DONE, sleeps one more second, then exits. The sleep
										// follows each poll, so the final answer still costs one
										// period.
										while (executionStatus != null && !executionStatus.Equals("DONE") && !executionStatus.Equals("FAILURE") && PrintSCU.waitForJobTermination)
										{
											Logator.Info("ExecutionStatus: " + executionStatus);
											executionStatus = GetJobStatus(activeAssoc, sopInstanceUid).Dataset.GetString(0x21000020L);
											System.Threading.Thread.Sleep(PrintSCU.queryStatusPeriod);
										}
										// Film boxes and the session are deleted only after a DONE
										// or FAILURE answer. A loop stopped by
										// waitForJobTermination with any other status deletes
										// nothing.
										if (executionStatus == "DONE" || (executionStatus == "FAILURE"))
										{
											// The first pass used up the earlier enumerator, so
											// the property is read again to walk the film boxes a
											// second time.
											enumFilmBoxes = pFilmSession.FilmBoxes;
											while (enumFilmBoxes.MoveNext())
											{
												IFilmBox filmBox = (IFilmBox) enumFilmBoxes.Current;
												Dimse deleteBoxRsp = DeleteFilmBox(activeAssoc, filmBox, pSOPClassUID);
												if (deleteBoxRsp.Command.Status != Status.Success)
												{
													throw new DimseNException(new DimseNStatus(deleteBoxRsp));
												}
											}
											Dimse deleteSessionRsp = DeleteFilmSession(activeAssoc, pFilmSession, pSOPClassUID);
											if (deleteSessionRsp.Command.Status != Status.Success)
											{
												throw new DimseNException(new DimseNStatus(deleteSessionRsp));
											}
										}
									}
								}
							}
							else
							{
								if (this.trackingServiceOption == "PrintJob.NEventReport")
								{
									// Each pass waits up to waitNEventReportTimeout for a pulse,
									// sleeps queryStatusPeriod, then rechecks endPrinting. A
									// timeout alone never ends the loop; only a Done or Failure
									// job event does.
									while (! endPrinting)
									{
										lock(m_mutex)
										{
											Monitor.Wait(m_mutex, this.waitNEventReportTimeout);
										}
										System.Threading.Thread.Sleep(PrintSCU.queryStatusPeriod);
									}
								}
								// Reached after the event-report wait, or straight away when
								// trackingServiceOption matches neither known value. Each film box
								// is deleted before the session.
								enumFilmBoxes = pFilmSession.FilmBoxes;
								while (enumFilmBoxes.MoveNext())
								{
									IFilmBox filmBox = (IFilmBox) enumFilmBoxes.Current;
									Dimse deleteBoxRsp = DeleteFilmBox(activeAssoc, filmBox, pSOPClassUID);
									if (deleteBoxRsp.Command.Status != Status.Success)
									{
										throw new DimseNException(new DimseNStatus(deleteBoxRsp));
									}
								}
								Dimse deleteSessionRsp = DeleteFilmSession(activeAssoc, pFilmSession, pSOPClassUID);
								if (deleteSessionRsp.Command.Status != Status.Success)
								{
									throw new DimseNException(new DimseNStatus(deleteSessionRsp));
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					// A failing DIMSE step becomes the returned status. Anything else is logged
					// and rethrown, and the finally block below runs in both cases.
					if (e is DimseNException)
					{
						status = ((DimseNException) e).DimseNStatus;
					}
					else
					{
					    Logator.Error(e.Message);
						throw e;
					}
				}
				finally
				{
					// The short sleep gives pending event reports a moment to arrive before the
					// association is closed.
					System.Threading.Thread.Sleep(50);
					// If a printer-class report was received but DoAfterRsp has not yet cleared
					// the flag, the close waits up to waitNEventReportTimeout for its pulse.
					if (nEventReport)
					{
						lock(m_mutex)
						{
							Monitor.Wait(m_mutex, this.waitNEventReportTimeout);
						}
					}
					
					// Every accepted association that gets past the context check is closed here,
					// whether the steps succeeded, failed or threw.
					SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
				}
			}
			return status;
		}

		//N-Get 
		public static Dimse GetJobStatus(DICOMConnection connection, string sopInstanceUid)
		{
			if (connection.remoteAET == null) throw new ArgumentNullException("Connection.remoteAET");
			if (connection.localAET == null) throw new ArgumentNullException("Connection.localAET");
			
			Association assoc;
			ActiveAssociation activeAssoc;
			Socket socket;
			Dimse getRSP = null;
			AAssociateRQ rq = af.NewAAssociateRQ();
			int pcid = rq.NextPCID();
			rq.CalledAET = connection.remoteAET;
			rq.CallingAET = connection.localAET;
			rq.MaxPduLength = 16 * Const.KB;
			rq.AddPresContext(af.NewPresContext(pcid, "1.2.840.10008.5.1.1.14", new string[]{UIDs.ImplicitVRLittleEndian}));
			IDicomServiceStatus status = SCU.Open(connection, rq, out activeAssoc, out assoc, out socket, null);
			if (status is AcseStatus && ((AcseStatus) status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)
			{
				PresContext jobContext = activeAssoc.Association.GetAcceptedPresContext(
			    "1.2.840.10008.5.1.1.14", UIDs.ImplicitVRLittleEndian);
				pcid = jobContext == null ? -1 : jobContext.pcid();
                			
				if (jobContext == null || activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
				{
					Logator.Fatal("Association rejected to send Print-SCU");
					SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
					return null;
				}
				else
				{
					Logator.Info("Association accepted to send Print-SCU");
				}
				// The overload below does the request. The association is closed after it returns,
				// but not if it throws.
				getRSP = GetJobStatus(activeAssoc, sopInstanceUid);
				SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
			}
			return getRSP;
		}
		
		/// <summary>
		/// Sends one N-GET for the given job instance on the ...5.1.1.14 context of an open
		/// association. That context must have been accepted. Print calls this once and then once
		/// per poll.
		/// </summary>
		private static Dimse GetJobStatus(ActiveAssociation activeAssoc, string sopInstanceUid)
		{
			if (activeAssoc == null) throw new ArgumentNullException("pActiveAssoc");
			if (sopInstanceUid == null) throw new ArgumentNullException("sopInstanceUid");
			
			Command getRQ = dof.NewCommand();
			// Message ids come from the association so that each request on it carries its own id.
			// The int array lists the attributes asked for.
			getRQ.InitNGetRQ(activeAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.14", sopInstanceUid, new int[]{0x21000020, 0x21000030, 0x20000020, 0x21000040, 0x21000050, 0x21100030, 0x21000070});
			int pcid = activeAssoc.Association.GetAcceptedPresContext("1.2.840.10008.5.1.1.14", UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rq = af.NewDimse(pcid, getRQ);
			FutureRSP future = activeAssoc.Invoke(rq);
			// Get blocks until the response arrives. A failed status is logged in four hex digits,
			// so 0x0106 logs as <0106>, and the response is returned for the caller to check.
			Dimse rsp = future.Get();
			Command rspCmd = rsp.Command;
			if (rspCmd.Status == Status.Success)
			{
				Logator.Info("N-GET operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-GET operation failed. Status is <{0:X4}>", rspCmd.Status));
			}
			return rsp;
		}

		/// <summary>
		/// Sends N-GET for the well-known Printer instance, closes the association, and returns the
		/// response dataset. Returns null if the association could not be opened or its context was
		/// refused.
		/// </summary>
		public static Dataset GetPrinterStatus(DICOMConnection connection)
		{
			Dataset returnedDataset = null;
			
			if (connection.remoteAET == null) throw new ArgumentNullException("Connection.remoteAET");
			if (connection.localAET == null) throw new ArgumentNullException("Connection.localAET");
			
			Association assoc;
			ActiveAssociation activeAssoc;
			Socket socket;
			AAssociateRQ rq = af.NewAAssociateRQ();
			int pcid = rq.NextPCID();
			rq.CalledAET = connection.remoteAET;
			rq.CallingAET = connection.localAET;
			rq.MaxPduLength = 16 * Const.KB;
			rq.AddPresContext(af.NewPresContext(pcid, "1.2.840.10008.5.1.1.16", new string[]{UIDs.ImplicitVRLittleEndian}));
			IDicomServiceStatus status = SCU.Open(connection, rq, out activeAssoc, out assoc, out socket, null);
			if (status is AcseStatus && ((AcseStatus) status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)
			{
				if (activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
				{
					Logator.Fatal("Association rejected to send N-GET");
					// Nothing is sent on a refused context: the association is released and no
					// dataset comes back.
					SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
					return null;
				}
				else
				{
					Logator.Info("Association accepted to send N-GET");
				}
				Command getRQ = dof.NewCommand();
				// The requested instance is the fixed UID "1.2.840.10008.5.1.1.17" under class
				// ...5.1.1.16. The listed tags are the attributes asked for.
				getRQ.InitNGetRQ(assoc.NextMsgID(), "1.2.840.10008.5.1.1.16", "1.2.840.10008.5.1.1.17", new int[]{0x21100010, 0x21100020, 0x21100030, 0x00080070, 0x00081090, 0x00181000, 0x00181020, 0x00181200, 0x00181201});
				Dimse rqdimse = af.NewDimse(pcid, getRQ);
				FutureRSP future = activeAssoc.Invoke(rqdimse);
				Dimse rsp = future.Get();
				Command rspCmd = rsp.Command;
				if (rspCmd.Status == Status.Success)
				{
					Logator.Info(connection.localAET + " N-GET operation on " + connection.remoteAET + " succeeded");
				}
				else
				{
					Logator.Info("N-GET operation on " + connection.remoteAET + "failed: " + status.ToString());
				}
				SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
				
				// The dataset is returned even when the N-GET status was not success. Callers only
				// see that status in the log.
				returnedDataset = rsp.Dataset;
			}
			else
			{
				Logator.Info("N-GET cannot open TCP/IP pConnection to " + connection.remoteAET + "failed: " + status.ToString());
			}
			return returnedDataset;
		}

		/// <summary>
		/// Sends one N-GET to the ...5.1.1.26 class for instance ...5.1.1.25 and returns the
		/// response dataset. Returns null if the association is not accepted or its context is
		/// refused.
		/// </summary>
		public static Dataset GetPrinterQueue(DICOMConnection connection)
		{
			Dataset returnedDataset = null;
			
			if (connection.remoteAET == null) throw new ArgumentNullException("Connection.remoteAET");
			if (connection.localAET == null) throw new ArgumentNullException("Connection.localAET");
			
			Association assoc;
			ActiveAssociation activeAssoc;
			Socket socket;
			AAssociateRQ rq = af.NewAAssociateRQ();
			int pcid = rq.NextPCID();
			rq.CalledAET = connection.remoteAET;
			rq.CallingAET = connection.localAET;
			rq.MaxPduLength = 16 * Const.KB;
			rq.AddPresContext(af.NewPresContext(pcid, "1.2.840.10008.5.1.1.26", new string[]{UIDs.ImplicitVRLittleEndian}));
			IDicomServiceStatus status = SCU.Open(connection, rq, out activeAssoc, out assoc, out socket, null);
			if (status is AcseStatus && ((AcseStatus) status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)
			{
				if (activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
				{
					Logator.Fatal("Association rejected to send N-GET");
					// Nothing is sent on a refused context: the association is released and no
					// dataset comes back.
					SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
					return null;
				}
				else
				{
					Logator.Info("Association accepted to send N-GET");
				}
				Command getRQ = dof.NewCommand();
				
				getRQ.InitNGetRQ(assoc.NextMsgID(), "1.2.840.10008.5.1.1.26", "1.2.840.10008.5.1.1.25", new int[]
				                 {
				                 	0x21200010, 0x21200050, 0x21000010, 0x21000020, 0x21000030, 0x21000040, 0x21000050, 
				                 	0x20000020, 0x21000140, 0x21100030, 0x20000040, 0x20000050, 0x20000030, 0x21000170, 
				                 	0x21200070, 0x00081150, 0x00081155
				                 });
				
				Dimse rqdimse = af.NewDimse(pcid, getRQ);
				FutureRSP future = activeAssoc.Invoke(rqdimse);
				Dimse rsp = future.Get();
				Command rspCmd = rsp.Command;
				if (rspCmd.Status == Status.Success)
				{
					Logator.Info(connection.localAET + " N-GET operation on " + connection.remoteAET + " succeeded");
				}
				else
				{
					Logator.Info("N-GET operation on " + connection.remoteAET + "failed: " + status.ToString());
				}
				SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
				
				returnedDataset = rsp.Dataset;
			}
			else
			{
				Logator.Info("N-GET cannot open TCP/IP pConnection to " + connection.remoteAET + "failed: " + status.ToString());
			}
			return returnedDataset;
		}

		/// <summary>
		/// Sends one N-ACTION with action type eventType to the ...5.1.1.26 class for instance
		/// ...5.1.1.25. The request dataset carries printJobId, ownerId and, when given, the
		/// priority. Returns the response dataset, or null when the association or context is
		/// refused.
		/// </summary>
		public static Dataset ManipulatePrinterQueue(DICOMConnection connection, int eventType, string prioritize, string printJobId, string ownerId)
		{
			Dataset ret = null;
			
			if (connection.remoteAET == null) throw new ArgumentNullException("Connection.remoteAET");
			if (connection.localAET == null) throw new ArgumentNullException("Connection.localAET");
			
			Association assoc;
			ActiveAssociation activeAssoc;
			Socket socket;
			AAssociateRQ rq = af.NewAAssociateRQ();
			int pcid = rq.NextPCID();
			rq.CalledAET = connection.remoteAET;
			rq.CallingAET = connection.localAET;
			rq.MaxPduLength = 16 * Const.KB;
			rq.AddPresContext(af.NewPresContext(pcid, "1.2.840.10008.5.1.1.26", new string[]{UIDs.ImplicitVRLittleEndian}));
			IDicomServiceStatus status = SCU.Open(connection, rq, out activeAssoc, out assoc, out socket, null);
			if (status is AcseStatus && ((AcseStatus) status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)
			{
				if (activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
				{
					Logator.Fatal("Association rejected to send N-GET");
					// Nothing is sent on a refused context: the association is released and no
					// dataset comes back.
					SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
					return null;
				}
				else
				{
					Logator.Info("Association accepted to send N-GET");
				}
				Command actionRQ = dof.NewCommand();
				// The job id and owner id are put into the dataset as given, whatever the event
				// type.
				Dataset dataset = new Dataset();
				dataset.PutXX(0x21000010L, printJobId);
				dataset.PutXX(0x21000160L, ownerId);
				// Event type 1 requires a priority, and only HIGH, MED and LOW are accepted. The
				// checks run after the association is open, so it is closed before a bad argument
				// throws.
				if (eventType == 1 && prioritize == null) { SCU.Close(ref activeAssoc, ref assoc, ref socket, true); throw new ArgumentNullException("prioritize"); }
				// When no priority is given for an event type other than 1, the dataset is sent
				// without one.
				if (prioritize != null)
				{
					if ((prioritize != "HIGH") && (prioritize != "LOW") && (prioritize != "MED")) { SCU.Close(ref activeAssoc, ref assoc, ref socket, true); throw new ArgumentOutOfRangeException("prioritize"); }
					dataset.PutXX(0x20000020L, prioritize);
				}
				actionRQ.InitNActionRQ(assoc.NextMsgID(), "1.2.840.10008.5.1.1.26", "1.2.840.10008.5.1.1.25", eventType);
				
				Dimse rqdimse = af.NewDimse(pcid, actionRQ, dataset);
				FutureRSP future = activeAssoc.Invoke(rqdimse);
				Dimse rsp = future.Get();
				Command rspCmd = rsp.Command;
				if (rspCmd.Status == Status.Success)
				{
					Logator.Info(connection.localAET + " N-ACTION operation on " + connection.remoteAET + " succeeded");
				}
				else
				{
					Logator.Info("N-ACTION operation on " + connection.remoteAET + "failed: " + status.ToString());
				}
				SCU.Close(ref activeAssoc, ref assoc, ref socket, true);
				// The response dataset is returned regardless of the action status, which is only
				// logged.
				ret = rsp.Dataset;
			}
			else
			{
				Logator.Info("N-ACTION cannot open TCP/IP pConnection to " + connection.remoteAET + "failed: " + status.ToString());
			}
			return ret;
		}

		/// <summary>
		/// N-CREATE for the film session on the accepted meta context, using the session's own
		/// instance UID and attributes. The meta context must have been accepted, or the pcid
		/// lookup throws on null.
		/// </summary>
		private static Dimse CreateFilmSession(ActiveAssociation pActiveAssoc, IFilmSession pFilmSession, string pSOPClassUID)
		{
			if (pActiveAssoc == null) throw new ArgumentNullException("ActiveAssoc");
			if (pFilmSession == null) throw new ArgumentNullException("FilmSession");
			if (string.IsNullOrEmpty(pSOPClassUID)) throw new ArgumentNullException("SOPClassUID");
			Command ncreateRQ = dof.NewCommand();
			if (pFilmSession.FilmSessionAttributes == null) throw new ArgumentNullException("pFilmSession.FilmSessionAttributes");
			// The film session is always created under class UID ...5.1.1.1, whichever meta class
			// carries it.
			ncreateRQ.InitNCreateRQ(pActiveAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.1", pFilmSession.SopInstanceUid);
			int pcid = pActiveAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, ncreateRQ, pFilmSession.FilmSessionAttributes);
			FutureRSP future = pActiveAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-CREATE operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-CREATE operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		/// <summary>
		/// N-DELETE of the film session under ...5.1.1.1. Print sends it only after all film boxes
		/// have been deleted.
		/// </summary>
		private static Dimse DeleteFilmSession(ActiveAssociation pActiveAssoc, IFilmSession pFilmSession, string pSOPClassUID)
		{
			if (pActiveAssoc == null) throw new ArgumentNullException("ActiveAssoc");
			if (pFilmSession == null) throw new ArgumentNullException("FilmSession");
			if (string.IsNullOrEmpty(pSOPClassUID)) throw new ArgumentNullException("SOPClassUID");
			Command ndeleteRQ = dof.NewCommand();
			ndeleteRQ.InitNDeleteRQ(pActiveAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.1", pFilmSession.SopInstanceUid);
			int pcid = pActiveAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, ndeleteRQ);
			FutureRSP future = pActiveAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-DELETE operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-DELETE operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		/// <summary>
		/// N-CREATE of the LUT instance under ...5.1.1.23, carrying PresentationLutAttributes. It
		/// returns the response so Print can accept success or 0xB605.
		/// </summary>
		private static Dimse CreatePresentationLut(ActiveAssociation activeAssoc, IPresentationLut presentationLut)
		{
			if (activeAssoc == null) throw new ArgumentNullException("pActiveAssoc");
			Command ncreateRQ = dof.NewCommand();
			ncreateRQ.InitNCreateRQ(activeAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.23", presentationLut.SopInstanceUid);
			// The LUT is created through the Presentation LUT context, so this call requires that
			// context to have been accepted.
			int pcid = activeAssoc.Association.GetAcceptedPresContext("1.2.840.10008.5.1.1.23", UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, ncreateRQ, presentationLut.PresentationLutAttributes);
			FutureRSP future = activeAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-CREATE operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-CREATE operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		//Add the Prenetation Lut sequence to the print request
		private static void appendPresentationLutToFilmBox(IFilmBox filmBox, IPresentationLut presentationLut)
		{
			if (presentationLut != null)
			{
				//Create the sequence item
				Dataset item = new Dataset();
				// The item names the LUT class and the LUT instance created earlier in the
				// session.
				item.PutXX(0x00081150L, "1.2.840.10008.5.1.1.23");
				item.PutXX(0x00081155L, presentationLut.SopInstanceUid);
				
				//Add the sequence
				SQElement sq = filmBox.FilmBoxAttributes.PutSQ(0x20500500L);
				sq.AddItem(item);
			}
		}
		

		/// <summary>
		/// N-CREATE of a film box under ...5.1.1.2. The response dataset holds the image box
		/// references that Print passes to SetImageBox.
		/// </summary>
		private static Dimse CreateFilmBox(ActiveAssociation pActiveAssoc, IFilmBox pFilmBox, string pSOPClassUID)
		{
			if (pActiveAssoc == null) throw new ArgumentNullException("pActiveAssoc");
			if (pFilmBox == null) throw new ArgumentNullException("pFilmBox");
			if (pSOPClassUID == null) throw new ArgumentNullException("SOPClassUID");
			Command ncreateRQ = dof.NewCommand();
			if (pFilmBox.FilmBoxAttributes == null) throw new ArgumentNullException("pFilmBox.FilmBoxAttributes");
			ncreateRQ.InitNCreateRQ(pActiveAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.2", pFilmBox.SopInstanceUid);
			int pcid = pActiveAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, ncreateRQ, pFilmBox.FilmBoxAttributes);
			FutureRSP future = pActiveAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-CREATE operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-CREATE operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		/// <summary>
		/// N-DELETE of a film box under ...5.1.1.2 by its instance UID, sent on the meta context.
		/// </summary>
		private static Dimse DeleteFilmBox(ActiveAssociation pActiveAssoc, IFilmBox pFilmBox, string pSOPClassUID)
		{
			if (pActiveAssoc == null) throw new ArgumentNullException("ActiveAssoc");
			if (pFilmBox == null) throw new ArgumentNullException("FilmBox");
			if (pSOPClassUID == null) throw new ArgumentNullException("SOPClassUID");
			Command ndeleteRQ = dof.NewCommand();
			ndeleteRQ.InitNDeleteRQ(pActiveAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.2", pFilmBox.SopInstanceUid);
			int pcid = pActiveAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, ndeleteRQ);
			FutureRSP future = pActiveAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-DELETE operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-DELETE operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		/// <summary>
		/// N-SET of one image box. The target class and instance UIDs come from the film box
		/// creation response rather than from the image box. The image box's DataSource is sent as
		/// the dataset.
		/// </summary>
		private static Dimse SetImageBox(ActiveAssociation pActiveAssoc, int pImagePosition, IImageBox pImageBox, Dataset pCurFilmBox, string pSOPClassUID)
		{
			if (pActiveAssoc == null) throw new ArgumentNullException("ActiveAssoc");
			if (pImageBox == null) throw new ArgumentNullException("ImageBox");
			if (pCurFilmBox == null) throw new ArgumentNullException("CurFilmBox");
			if (pSOPClassUID == null) throw new ArgumentNullException("SOPClassUID");
			Command nsetRQ = dof.NewCommand();
			if (pImageBox.ImageBoxAttributes == null) throw new ArgumentNullException("pImageBox.ImageBoxAttributes");
			// Position 3 reads item index 2 of the 0x20100510 sequence. Position 0 or a position
			// beyond the returned items depends on GetItem's handling of that index.
			Dataset imageBoxItem = pCurFilmBox.GetItem(0x20100510L, pImagePosition - 1);
			nsetRQ.InitNSetRQ(pActiveAssoc.Association.NextMsgID(), imageBoxItem.GetString(0x00081150L), imageBoxItem.GetString(0x00081155L));
			int pcid = pActiveAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, nsetRQ, pImageBox.DataSource);
			FutureRSP future = pActiveAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-SET operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-SET operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		/// <summary>
		/// N-ACTION of type 1 on a single film box under ...5.1.1.2. Print itself prints the whole
		/// session instead.
		/// </summary>
		private static Dimse PrintFilmBox(ActiveAssociation pActiveAssoc, IFilmBox pFilmBox, string pSOPClassUID)
		{
			
			if (pActiveAssoc == null) throw new ArgumentNullException("pActiveAssoc");
			if (pFilmBox == null) throw new ArgumentNullException("pFilmBox");
			if (pSOPClassUID == null) throw new ArgumentNullException("SOPClassUID");
			Command actionRQ = dof.NewCommand();
			actionRQ.InitNActionRQ(pActiveAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.2", pFilmBox.SopInstanceUid, 1);
			int pcid = pActiveAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, actionRQ);
			FutureRSP future = pActiveAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-ACTION operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-ACTION operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		/// <summary>
		/// N-ACTION of type 1 on the film session under ...5.1.1.1. It is sent after every film box
		/// and image box has been set.
		/// </summary>
		private static Dimse PrintFilmSession(ActiveAssociation pActiveAssoc, IFilmSession pFilmSession, string pSOPClassUID)
		{
			if (pActiveAssoc == null) throw new ArgumentNullException("ActiveAssoc");
			if (pFilmSession == null) throw new ArgumentNullException("FilmSession");
			if (pSOPClassUID == null) throw new ArgumentNullException("SOPClassUID");
			Command actionRQ = dof.NewCommand();
			actionRQ.InitNActionRQ(pActiveAssoc.Association.NextMsgID(), "1.2.840.10008.5.1.1.1", pFilmSession.SopInstanceUid, 1);
			int pcid = pActiveAssoc.Association.GetAcceptedPresContext(pSOPClassUID, UIDs.ImplicitVRLittleEndian).pcid();
			Dimse rqdimse = af.NewDimse(pcid, actionRQ);
			FutureRSP future = pActiveAssoc.Invoke(rqdimse);
			Dimse rspdimse = future.Get();
			Command rsp = rspdimse.Command;
			if (rsp.Status == Status.Success)
			{
				Logator.Info("N-ACTION operation succeeded");
			}
			else
			{
				Logator.Info(string.Format("N-ACTION operation failed. Status is <{0:X4}>", rsp.Status));
			}
			return rspdimse;
		}

		/// <summary>
		/// Handles event reports the printer sends on the print association. It reads only the
		/// request and changes shared state for the two bound classes. It returns null, so the
		/// response carries no dataset.
		/// </summary>
		protected override Dataset DoNEventReport(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			if(rq.Command.AffectedSOPClassUID == "1.2.840.10008.5.1.1.14")
			{
				string executionStatusInfo = rq.Dataset.GetString(0x21000030L);
				// Only the Done (3) and Failure (4) events end the wait. Pending (1) and Printing
				// (2) are just logged.
				int jobEventTypeId = rq.Command.GetInt(Tags.EventTypeID, 1);
				if (jobEventTypeId == 3 || jobEventTypeId == 4)
				{
					endPrinting = true;
					if(jobEventTypeId == 3)
					{
					    Logator.Info("Can print the job");
					}
					else
					{
					    Logator.Info("Can't print the job");
					}
				}
				Logator.Info(string.Format("Execution Status Info: <{0}>", executionStatusInfo));
				Logator.Info(string.Format("Film Session Label: <{0}>", rq.Dataset.GetString(0x20000050L)));
				Logator.Info(string.Format("Printer Name: <{0}>", rq.Dataset.GetString(0x21100030L)));
			}
			else if (rq.Command.AffectedSOPClassUID == "1.2.840.10008.5.1.1.16")
			{
				// The flag is set before logging, so Print's finally block waits for DoAfterRsp's
				// pulse.
				nEventReport = true;
				int eventTypeId = rq.Command.GetInt(Tags.EventTypeID, 1);
				Logator.Info(string.Format("Event Type ID: <{0}>", eventTypeId));
				// Event type 1 logs only its id. Any other type also logs the printer status, film
				// destination and printer name from the dataset.
				if (eventTypeId != 1)
				{
					Logator.Info(string.Format("Printer Status: <{0}>", rq.Dataset.GetString(0x21100020L)));
					Logator.Info(string.Format("Film Destination: <{0}>", rq.Dataset.GetString(0x20000040L)));
					Logator.Info(string.Format("Printer Name: <{0}>", rq.Dataset.GetString(0x21100030L)));
				}
			}
			else
			{
				Logator.Error("Unknown N-EVENT-REPORT-RQ");
			}
			return null;
		}

		/// <summary>
		/// Wakes every thread waiting on m_mutex and clears nEventReport. Both happen inside the
		/// lock so that a waiter in Print sees the cleared flag.
		/// </summary>
		protected override void DoAfterRsp(ActiveAssociation activeAssoc, Dimse rsp)
		{
			lock(m_mutex)
			{
				Monitor.PulseAll(m_mutex);
				nEventReport = false;
			}
		}
	}
}
