using System;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Tracealyzer.Licensing.Server
{
	public class LicenseState
	{
		public LicenseSet Licenses
		{
			get;
			set;
		}

		private readonly ListenerThread listenerThread;

		private List<IssuedLicense> issued = new List<IssuedLicense>();

		TimeSpan incrementTime = new TimeSpan(0, 5, 0);

		DateTime lastSuccessfulSave = DateTime.Now;
		TimeSpan stateSaveLimit = new TimeSpan(0, 30, 0);

		public List<IssuedLicense> Issued => issued;

		static string stateFileName;

		public static string StateFileName => stateFileName;

		static LicenseState()
		{
			stateFileName = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"DorvirioLM", "plms.dat");

			if (Type.GetType("Mono.Runtime") != null)
			{
				// On Linux and Mac, Environment.SpecialFolder.CommonApplicationData returns the current user application data folder. 
				// Hardcode the Linux app data folder instead since we are running the lm daemon as root.
				stateFileName = "/var/lib/DorvirioLM/plms.dat";
			}
		}

		public LicenseState(ListenerThread listenerThread)
		{
			this.listenerThread = listenerThread;
		}

		/// <summary>
		/// Thread safe method to save the state
		/// </summary>
		public void LockAndSave()
		{
			lock (this)
			{
				SaveInternal();
			}
		}

		private void SaveInternal()
		{
			var dir = Path.GetDirectoryName(StateFileName) ?? ".";

			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			try
			{
				using (var fs = File.OpenWrite(stateFileName))
				{
			// OpenWrite does not shorten an existing file, so without truncating it a shorter
			// document would leave old bytes after the new XML.
			fs.SetLength(0);

			var doc = new XmlDocument();

			var licsElem = doc.CreateElement("LssState");
			doc.AppendChild(licsElem);
			var issuedElem = XmlHelper.AddChildNode(licsElem, "IssuedLicenses");

			foreach (var issuedLic in issued)
			{
				// Each seat is saved as one IssuedLicense element, and Load reads back the same
				// child names, so renaming one here makes that field unreadable after a restart.
				var issuedLicElem = XmlHelper.AddChildNode(issuedElem, "IssuedLicense");

				XmlHelper.AddChildNodeWithInnerText(issuedLicElem, "License", issuedLic.IssuedProduct.EntryId);
				XmlHelper.AddChildNodeWithInnerText(issuedLicElem, "User", issuedLic.User);
				XmlHelper.AddChildNodeWithInnerText(issuedLicElem, "NodeId", issuedLic.Node);
				XmlHelper.AddChildNodeWithInnerText(issuedLicElem, "NodeHostName", issuedLic.NodeName);
				// Times are held in UTC and written with no zone marker; Load parses them with
				// AssumeUniversal so they come back unchanged.
				XmlHelper.AddChildNodeWithInnerText(issuedLicElem, "Issued", issuedLic.IssueTime.ToString("yyyy-MM-dd HH:mm:ss"));
				XmlHelper.AddChildNodeWithInnerText(issuedLicElem, "ValidTo", issuedLic.ReleaseTime.ToString("yyyy-MM-dd HH:mm:ss"));
				XmlHelper.AddChildNodeWithInnerText(issuedLicElem, "DisableAutoRenew", issuedLic.DisableAutoRenew.ToString());
			}


			var writer = XmlWriter.Create(fs, new XmlWriterSettings { Indent = true });
			doc.WriteTo(writer);
			writer.Flush();
				}

				// This is only reached when the write finished without an IOException. That keeps
				// the 30 minute grace period measured from the last save that actually worked.
				lastSuccessfulSave = DateTime.Now;

			}
			catch (IOException)
			{
				Log("[WARN] Failed to save state file!");
				GC.Collect();

				// A single failed save is only logged. Once saves have been failing for longer
				// than stateSaveLimit, the exception ends the caller's operation.
				if (DateTime.Now - lastSuccessfulSave > stateSaveLimit)
				{
					// We have not been able to save the state file for more than 30 minutes. Better quit.
					throw new Exception("Could not save state!");
				}
			}

		}

		/// <summary>
		/// Thread safe method to load the state
		/// </summary>
		public void Load()
		{
			lock (this)
			{
				issued.Clear();

				if (!File.Exists(StateFileName))
					return;

				using (var fs = File.OpenRead(StateFileName))
				{



					var doc = new XmlDocument();

					doc.Load(XmlReader.Create(fs, new XmlReaderSettings() { IgnoreComments = true }));

					var issuedLicElems = doc.SelectNodes("/LssState/IssuedLicenses/IssuedLicense");

					if (issuedLicElems != null)
					{

						foreach (XmlElement issuedLicElem in issuedLicElems)
						{
							var issuedLicense = new IssuedLicense();
							// Entries whose ValidTo time has already passed are dropped here and
							// never enter the list, so a restart also frees expired seats.
							issuedLicense.ReleaseTime = DateTime.ParseExact(XmlHelper.GetChildText(issuedLicElem, "ValidTo"), "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
							if (issuedLicense.ReleaseTime > DateTime.UtcNow)
							{
								// Check if this license is not outdated

								string licenseId = XmlHelper.GetChildText(issuedLicElem, "License");
								// An entry whose License id no longer matches any product in
								// Licenses is skipped, so seats for removed products are not
								// restored. If two products share an id, the last one wins.
								foreach (var lic in Licenses.LicensedProducts)
								{
									if (lic.EntryId == licenseId)
										issuedLicense.IssuedProduct = lic;
								}

								if (issuedLicense.IssuedProduct != null)
								{
									// This license is still known to the LSS!
									issuedLicense.User = XmlHelper.GetChildText(issuedLicElem, "User");
									issuedLicense.Node = XmlHelper.GetChildText(issuedLicElem, "NodeId");
									issuedLicense.NodeName = XmlHelper.GetChildText(issuedLicElem, "NodeHostName");
									issuedLicense.IssueTime = DateTime.ParseExact(XmlHelper.GetChildText(issuedLicElem, "Issued"), "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
									bool disableAutoRenew = false;

									// A missing or unparsable DisableAutoRenew value falls back to
									// false, so the seat keeps renewing.
									try
									{
										disableAutoRenew = bool.Parse(XmlHelper.GetChildText(issuedLicElem, "DisableAutoRenew"));
									}
									catch { }

									issuedLicense.DisableAutoRenew = disableAutoRenew;

									issued.Add(issuedLicense);
								}


							}

						}
					}


				}

			}

		}


		/// <summary>
		/// WARN: Takes no lock of the shared state!
		/// </summary>
		/// <param name="req"></param>
		/// <returns></returns>
		IssuedLicense FindExistingLicenseSlot(LicenseRequest req)
		{
			foreach (var issued in Issued)
			{
				if (issued.Node == req.NodeId &&
					issued.User == req.User && 
					issued.IssuedProduct.ProductGuid == req.RequestedProductGuid)
				{
					return issued;
				}
			}

			return null;
		}

		/// <summary>
		/// This does not free the seat at once. It stops further renewals, and the seat stays
		/// counted until its ReleaseTime passes and the cleanup removes it.
		/// </summary>
		internal bool RevokeIssuedLicense (LicenseRequest req)
		{
			lock (this)
			{
				try
				{
					var issued = FindExistingLicenseSlot(req);
					if (issued != null)
					{
						issued.DisableAutoRenew = true;
						return true;
					}
					else
						return false;
				}
				finally
				{
					SaveInternal();
				}
			}
		}

		/// <summary>
		/// With renewOnly true, only an existing seat is extended and no new one is granted. A null
		/// result means there is no seat, a revoked seat, or no free slot.
		/// </summary>
		internal IssuedLicense FindOrReserveLicenseSlot(LicenseRequest req, bool renewOnly)
		{
			lock (this)
			{
				try
				{
					var issued = FindExistingLicenseSlot(req);
					if (issued != null)
					{
						DateTime now = DateTime.UtcNow;

						if (issued.DisableAutoRenew && renewOnly)
						{
							// The node requesting a renew is actually using the license.

							// If DisableAutoRenew is set (by a RevokeLicenseRequest), the node using
							// this license should now be informed that the license is no longer valid. 
							return null;
						}

						// Extend license expiration time to now + increment if less than the increment time left
						if (now + incrementTime > issued.ReleaseTime)
						{
							// Renewing never shortens a seat. For example, with 12 minutes left it
							// stays at 12 minutes, and with 2 minutes left it is reset to 5
							// minutes from now.
							issued.ReleaseTime = now + incrementTime;
						}

						// If the product license is fixed to a specific date, don't let the license time extend into the next day
						if (issued.IssuedProduct.ExpiresAfter != null)
						{
							// ExpiresAfter is a date, so the seat is capped at 23:59:59 on that
							// day.
							if (issued.ReleaseTime > (issued.IssuedProduct.ExpiresAfter.Value.Add(new TimeSpan(23, 59, 59))))
							{
								issued.ReleaseTime = issued.IssuedProduct.ExpiresAfter.Value.Add(new TimeSpan(23, 59, 59));
							}
						}

						// We keep the license even though autorenew has been unset. The lastest license will
						// be the one that when it retires will outdate the license.
						issued.DisableAutoRenew = false;
						return issued;
					}

					if (renewOnly)
						return null;




					foreach (var lic in Licenses.LicensedProducts)
					{
						if (lic.ProductGuid == req.RequestedProductGuid)
						{
							if (req.SpecificEditionGuid != null)
							{
								// A specific edition of the product is requested
								if (lic.EditionGuid != req.SpecificEditionGuid)
								{
									continue;
								}
							}

							// This is the correct product

							if (lic.ExpiresAfter != null)
							{
								// The product stays usable for the whole of its ExpiresAfter day.
								// This check compares against local time, while seat times are
								// kept in UTC.
								if (lic.ExpiresAfter < DateTime.Now.Date)
								{
									// Expired license, try next
									continue;
								}
							}

							// We have found the entry, now check whether we got a free slot
							int countIssued = Issued.Count(a => a.IssuedProduct == lic);

							if (countIssued >= lic.Slots)
								continue;

							var lRet = new IssuedLicense();
							lRet.IssueTime = DateTime.UtcNow;
							lRet.ReleaseTime = lRet.IssueTime + lic.MinimumNodeLockTime;

							// Make sure that the minimum node lock time is large enough
							if (lRet.ReleaseTime < lRet.IssueTime + incrementTime)
							{
								lRet.ReleaseTime = lRet.IssueTime + incrementTime;
							}

							lRet.Node = req.NodeId;
							lRet.User = req.User;
							lRet.NodeName = req.NodeHostName;
							lRet.IssuedProduct = lic;

							// If the product license is fixed to a specific date, don't let the license time extend into the next day
							if (lRet.IssuedProduct.ExpiresAfter != null)
							{
								if (lRet.ReleaseTime > (lRet.IssuedProduct.ExpiresAfter.Value.Add(new TimeSpan(23, 59, 59))))
								{
									lRet.ReleaseTime = lRet.IssuedProduct.ExpiresAfter.Value.Add(new TimeSpan(23, 59, 59));
								}
							}

							Issued.Add(lRet);

							

							return lRet;
						}
					}

					return null;
				}
				finally
				{
					SaveInternal();
				}


			}
		}

		public void LockAndDoPeriodicCleanup()
		{
			lock (this)
			{
				// The loop runs backwards so RemoveAt does not shift indexes that are still to be
				// visited.
				for (int i = issued.Count - 1; i >= 0; i--)
				{
					var check = issued[i];

					if (check.ReleaseTime < DateTime.UtcNow)
					{
						// Free the slot

						issued.RemoveAt(i);


						Log("[INFO] Releasing expired license {0}@{1} for {2}", 
							check.User, 
							check.NodeName,
							check.IssuedProduct.Name);
					}
				}

				SaveInternal();
			}
		}

		private void Log(string fmt, params object[] args)
		{
			listenerThread.Log(fmt, args);
		}

		internal TimeSpan? GetRemainingTimeUntilSlotAvailable(LicenseRequest req)
		{
			// This takes no lock, so the caller must hold lock(this). Seats for every edition of
			// the product count here. A null result means nothing is issued for the product, and a
			// past-due seat gives a negative time.
			TimeSpan shortestTime = new TimeSpan(999, 59, 59);
			bool bIssued = false;
			foreach (var issued in Issued)
			{
				if (issued.IssuedProduct.ProductGuid == req.RequestedProductGuid)
				{
					bIssued = true;
					TimeSpan remainingLicenseTime = issued.ReleaseTime - DateTime.UtcNow;
					if (shortestTime > remainingLicenseTime)
						shortestTime = remainingLicenseTime;
				}
			}

			if (bIssued)
				return shortestTime;
			else
				return null;
		}

	}

}
