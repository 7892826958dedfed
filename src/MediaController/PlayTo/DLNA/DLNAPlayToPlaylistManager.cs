/*
 * Keeps the list of local files being played to a DLNA renderer, maps each file to a virtual URI
 * on the local media server and then to a device-specific resource URI with DIDL metadata, and
 * pushes the current and following entry to the renderer's playlist. Data flows from FileUri to
 * VirtualUri through the nested cache, which batches media-library lookups, and from VirtualUri to
 * ResourceUri through BindMediaToServer and best-resource selection, with both directions cached
 * in two dictionaries. Track reports from the media server are mapped back to an item; when one
 * shows a change made on the device itself, it becomes the current item and UriChanged is raised.
 * Shared state is guarded by one lock, and a weakly held listener empties the resource caches when
 * transcode options change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Framework.SmmContracts;
using Ellemex.MediaLibrary;
using NMMediaServerLib;
using NMUPnPServicesLib;
using Elnolin.Plugins.DLNA.Helper;

namespace MediaController.PlayTo.DLNA {
    internal sealed partial class DLNAPlayToPlaylistManager {

        /// <summary>
        /// Stores the collaborators, builds the file-to-virtual cache over the data provider and
        /// resets all state with Clear, which also sets the current and previous item to the null
        /// item. Only then does it subscribe to transcode option changes through the weak coupling,
        /// so the subscription does not keep this manager alive.
        /// </summary>
        internal DLNAPlayToPlaylistManager(INMMediaServer mediaServer, INMMSClientDevice clientDevice,
                DLNAPlayToDeviceController controller, INMUPnPAVTransport avTransport, Elnolin.Plugins.DLNA.Data.UPnPDataProvider upnpDataProvider,
                EventHandler<DLNACurrentUriChangedEventArgs> uriChanged) {
            this.avTransport = avTransport;
            this.mediaServer = mediaServer;
            this.clientDevice = clientDevice;
            this.controller = controller;
            this.fileUrisVirtualUris = new FileUrisVirtualUrisCache(upnpDataProvider);
            this.UriChanged = uriChanged;

            this.Clear();
            this.weakCoupling = new TranscodeOptionsWeakCoupling(this);
        }

        /// <summary>
        /// Drops the collaborator references and the event handler under the lock and unsubscribes
        /// from transcode options. Any later call that reaches the controller, transport or media
        /// server finds them null.
        /// </summary>
        public void Dispose() {
            lock(guard) {
                this.avTransport = null;
                this.mediaServer = null;
                this.clientDevice = null;
                this.controller = null;
                this.UriChanged = null;
                this.weakCoupling.Dispose();
            }
        }

        /// <summary>
        /// Empties the playlist, both resource caches, the locally-selected history and the error
        /// items. The current and previous item are set directly, bypassing the CurrentItem setter.
        /// isReportError and lastTimestamp are left as they are.
        /// </summary>
        internal void Clear() {
            lock(guard) {
                this.fileUrisVirtualUris.Clear();
                this.virtualUrisByResourceUris.Clear();
                this.resourceUrisByVirtualUris.Clear();
                this.itemsSelectedLocally.Clear();
                this.currentItem = this.PreviousItem = CombinedUri.NullUri;
            }
        }
        
        /// <summary>
        /// Only the three transcode flags matter here, because they change which resource the
        /// best-resource choice picks. Emptying both caches and the resource URIs of the current
        /// and previous item makes the next SetResourceUrisOfCombinedUri or
        /// TryGetResourceUrisByVirtualUri ask the server again. The handler runs on whatever thread
        /// raises PropertyChanged, hence the lock.
        /// </summary>
        void controller_optionsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { 
            if( e.PropertyName == "IsTranscodePhotos" ||
                e.PropertyName == "IsTranscodeMusic"  ||
                e.PropertyName == "IsTranscodeVideos") { 
                lock(guard) { 
                    this.virtualUrisByResourceUris.Clear();
                    this.resourceUrisByVirtualUris.Clear();
                    this.currentItem.SetResourceUris(ResourceUri.NullUriEnumerable);
                    this.PreviousItem.SetResourceUris(ResourceUri.NullUriEnumerable);
                }
            }
        }

        /// <summary>
        /// Replaces the playlist and sets whether push failures in SetPlaylistToDevice are
        /// rethrown. All of this happens in one lock, so no reader sees an empty or half-filled
        /// list.
        /// </summary>
        internal void ClearAndAddRange(IEnumerable<FileUri> fus, bool theIsReportError) {
            lock(guard) {
                this.Clear();
                this.AddRange(fus);
                this.isReportError = theIsReportError;
            }
        }

        /// <summary>
        /// True when the playlist holds at least one file, whether or not it has been resolved yet.
        /// </summary>
        internal bool Any() {
            lock(guard) {
                return this.fileUrisVirtualUris.AllFileUris.Any();
            }
        }

		/// <summary>
		/// Returns a copied list, so callers can iterate it after the lock is released.
		/// </summary>
		internal IEnumerable<FileUri> CopyFileUris() {
			lock(guard) {
                return this.fileUrisVirtualUris.AllFileUris == null ? 
                    new FileUri[0] as IEnumerable<FileUri> : 
                    this.fileUrisVirtualUris.AllFileUris.ToList();
			}
		}

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        internal void ReportCurrentTrackFromMediaServer(string currentTrackFromMediaServer) {
			// The time is taken before waiting on the lock. A report captured earlier than the
			// last processed one is dropped below, so a call that was stuck on the lock cannot
			// override a newer report.
			var now = DateTime.Now;

			lock(guard) {
				if (null == currentTrackFromMediaServer)
					throw new ArgumentNullException("currentTrackFromMediaServer");				
				if (!this.Any())
					return;

                if (now < this.lastTimestamp)
                    return;
				// Reports that arrive while the controller is switching URI are ignored and do not
				// advance lastTimestamp.
				if (this.controller.m_isSwitchingUri)
					return;

				this.lastTimestamp = now;

				CombinedUri cu = CombinedUri.NullUri;

				// For mobile receivers in M3U mode, the reported track is a playlist segment. Its
				// last path segment without its extension is the key into the playlist index, for
				// example ".../x/7.ts" gives "7". With no slash, LastIndexOf returns -1 and the
				// whole string is used.
				if (Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsMobileReceiver(Olymp.Sdk.Properties.CommonSettings.Instance.DLNACurrentDeviceType)
                    && Olymp.Sdk.Properties.CommonSettings.Instance.IsM3UPlaylist) {
					int index = currentTrackFromMediaServer.LastIndexOf("/", StringComparison.OrdinalIgnoreCase);
					string lastSegment = currentTrackFromMediaServer.Substring(index + 1, currentTrackFromMediaServer.Length - index - 1);
					// A segment with no '.' is the key as it stands.
					int removeIndex = lastSegment.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
					string key = removeIndex < 0 ? lastSegment : lastSegment.Substring(0, removeIndex);
				
					Elnolin.Plugins.DLNA.Helper.DLNAPlaylistFileInfo value;
					Elnolin.Plugins.DLNA.Helper.DLNAPlaylistFile.PlaylistIndexToFiles.TryGetValue(key, out value);
					// An unknown key leaves cu as the null item, which
					// IsFreshlySelectedByRemoteControlOnDevice rejects.
					if (value != null) {
                        // The playlist file path serves as both the virtual and the file URI, and
                        // the reported track is the only resource.
                        cu = new CombinedUri(new VirtualUri(value.FilePath),
							    new FileUri(value.FilePath),
							    new List<ResourceUri>() { new ResourceUri(currentTrackFromMediaServer)});							
					}
				} else{
                    // For other receivers, the reported track is mapped back through
                    // virtualUrisByResourceUris, which knows only resources resolved earlier; any
                    // other track gives the null item.
                    cu = this.CreateCombinedUriFromTrackFromMediaServer(currentTrackFromMediaServer);
                }
                
				// Only an item that is not current, not null, not among the last two local
				// selections, and not reported while the current item is marked as failed counts
				// as a change made on the device.
				if(this.itemsSelectedLocally.IsFreshlySelectedByRemoteControlOnDevice(cu)) {
                    try { 
                        // A UriFormatException raised by the assignment is swallowed, and the
                        // steps below still run.
                        this.CurrentItem = cu;
                    }catch(UriFormatException) {}

					// Outside mobile M3U mode, the following playlist entry is queued on the
					// device as next-only, so the device can continue after the newly chosen item.
					if (!Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsMobileReceiver(Olymp.Sdk.Properties.CommonSettings.Instance.DLNACurrentDeviceType)
                        || !Olymp.Sdk.Properties.CommonSettings.Instance.IsM3UPlaylist) {
							this.SetItemToDevice(this.CurrentItem, /*shallOnlySetNext*/ true, /*shallOnlySetFirst*/ false);
					}
					// The event is raised inside the lock, carrying the previous and current file
					// and virtual URIs.
					if(this.UriChanged != null) { 
                        this.UriChanged(this, this.CreateCurrentUriChangedEventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// An index outside 0 to Count-1 returns false and changes nothing.
        /// </summary>
        internal bool MoveTo(int index) {
            bool ret = false;
            lock(guard) {
                if(index >= 0 && index < this.fileUrisVirtualUris.AllFileUris.Count()) {
					// isDlna is true for mobile receivers and when the controller is null, and
					// otherwise comes from the device capability. For DLNA devices the item is
					// rebuilt even if it is already current; for others only when the file
					// differs.
					bool isDlna = true;
					if (Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsMobileReceiver(Olymp.Sdk.Properties.CommonSettings.Instance.DLNACurrentDeviceType)) {
						isDlna = true;
					}
					else if (this.controller != null) {
						isDlna = this.controller.HasClientDeviceCapability(ClientDeviceCapability.DLNA);
					}
					if (isDlna || this.CurrentItem.FileUri != this.fileUrisVirtualUris.AllFileUris[index]) {
						ret = true;
						// Resolving the virtual URI may trigger a batched library lookup. A miss
						// leaves vu null, which CreateCombinedUri turns into the null item.
						this.fileUrisVirtualUris.TryGetValue(this.fileUrisVirtualUris.AllFileUris[index], out VirtualUri vu);
						this.CurrentItem = this.CreateCombinedUri(vu);
						// Records the local selection, so the device's later report of this track
						// is not taken as a remote-control change.
						this.itemsSelectedLocally.Add(this.CurrentItem);
						// Resource URIs are resolved now; pushing them to the device is left to
						// SetItemToDevice.
						this.SetResourceUrisOfCombinedUri(this.CurrentItem);
					}
                }
            }
            return ret;
        }

        /// <summary>
        /// The first call sends only the current item with flag 1, and its result is what is
        /// returned. The second adds the following item and applies with flag 8, or returns early
        /// if nothing follows. Neither call resolves resource URIs, so MoveTo or a track report
        /// must have done that.
        /// </summary>
        internal bool SetItemToDevice() {
            bool result = this.SetPlaylistToDevice(this.CurrentItem, /*shallOnlySetNext*/ false, 
                /*shallOnlySetFirst*/ true);
                this.SetPlaylistToDevice(this.CurrentItem, /*shallOnlySetNext*/ true, 
                /*shallOnlySetFirst*/ false);
            return result;
        }
        
        /// <summary>
        /// Resolves only the first playlist entry.
        /// </summary>
        public string GetResourceUri() {
            lock(guard) {
                // Resolves through the server on every call and neither reads nor fills the
                // resource caches.
                if(this.fileUrisVirtualUris != null && !this.fileUrisVirtualUris.AllFileUris.IsNullOrEmpty()) {
                    this.fileUrisVirtualUris.TryGetValue(this.fileUrisVirtualUris.AllFileUris[0], out VirtualUri vu);
                    var ruri = this.GetResourceUri(vu);
                    if(ruri != null) { 
                        return ruri.OriginalString;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// True only when the given URIs match the playlist in count and in order.
        /// </summary>
        internal bool AreSameUrisAsLastTime(IEnumerable<Uri> uris) { 
            lock(guard) {
                return this.fileUrisVirtualUris.AreSameUrisAsLastTime(uris);
            }
        }

        /// <summary>
        /// The duration comes from the DIDL object that was parsed when the current item's resource
        /// was resolved.
        /// </summary>
        internal TimeSpan CurrentItemDidlDuration { 
            get { 
                lock(guard) { 
                    return this.CurrentItem.ResourceUri.Duration;
                }
            }
        }

        /// <summary>
        /// The file list is read under the lock; CurrentItem is read after the lock is released.
        /// </summary>
        public override string ToString() { 
            string itemStr = "";
            
            lock(guard) { 
                if(this.fileUrisVirtualUris.AllFileUris == null || !this.fileUrisVirtualUris.AllFileUris.Any()) 
                    itemStr = "(timeline or null)";
                else
                    itemStr = DLNAPlayToDeviceController.DebugString(this.fileUrisVirtualUris.AllFileUris);
            }
            
            itemStr += " Current:" + DebugHelper.DebugString(this.CurrentItem);

            return itemStr;
        }

        /// <summary>
        /// Set by the constructor and cleared in Dispose; it is raised only from
        /// ReportCurrentTrackFromMediaServer.
        /// </summary>
        event EventHandler<DLNACurrentUriChangedEventArgs> UriChanged;

        /// <summary>
        /// Fills in missing resource URIs before pushing, so the item has a resource to append.
        /// </summary>
        bool SetItemToDevice(CombinedUri item, bool shallOnlySetNext, bool shallOnlySetFirst) {
            this.SetResourceUrisOfCombinedUri(item);
            return this.SetPlaylistToDevice(item, shallOnlySetNext, shallOnlySetFirst);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        bool SetPlaylistToDevice(CombinedUri item, bool shallOnlySetNext, bool shallOnlySetFirst) { 
            bool retVal = true;
            INMUPnPMediaController mediaController = null; 

            INMUPnPMediaControlPlayListEditor playlistEditor = null; 
            this.controller.GetPlaylistEditor(out mediaController, out playlistEditor);
            try {
                if(playlistEditor != null && mediaController != null) {
                    playlistEditor.Clear();
                    if(item.HasResourceUri) {
                        string uri = item.ResourceUri.OriginalString;
                        bool isVideo = false;
                        bool isAudio = false;
                        // The file's last write time is passed with its path to the metadata
                        // provider.
                        DateTime lastModified = System.IO.File.GetLastWriteTimeUtc(
                                item.FileUri.LocalPath);
                        // Only the Generator property is requested. Its invariant-uppercased text
                        // sets the flags: containing "VIDEO" means video, otherwise "AUDIO" means
                        // audio, otherwise both stay false. For example "Video Encoder" gives
                        // video.
                        IPropertyKey[] propertiesToReturn = 
                                new[] { PropertyKeyFactory.Create(PredefinedPropertyKey.Generator) };
                        try {

                            MediaPath path = new MediaPath(item.FileUri, false);
                            IObjectMetadata metadata = Ellemex.MediaLibrary.
                                    SmmComponents.GlobalMetadataProvider.
                                    GetMetadata(path, propertiesToReturn, lastModified,
                                    Ellemex.Framework.SmmContracts.GmdsUpdate.Preferred);

                            if (metadata != null)
                            {
                                var generatorObj = metadata.GeneralMetadata.TryGetObject(
                                    PropertyKeyFactory.Create(PredefinedPropertyKey.Generator));

                                if (generatorObj != null)
                                {
                                    string generator = generatorObj as string;

                                    if(generator != null) 
                                    { 
                                        if(generator.ToUpper(System.Globalization.CultureInfo.
                                                InvariantCulture).Contains("VIDEO")) {
                                            isVideo = true;
                                            isAudio = false;
                                        } else if(generator.ToUpper(System.Globalization.CultureInfo.
                                                InvariantCulture).Contains("AUDIO")) {
                                            isAudio = true;
                                            isVideo = false;
                                        }
                                    }
                                }
                            }
                        } catch(Exception ex) { 
                            // Metadata failures are only traced; both flags stay false and the
                            // push continues.
                            MHStackTrace.Instance.Trace(ex);
                        }
						// Mobile receivers in M3U mode get "playlist.m3u8" appended to the
						// resource URI and a rewritten class element. Other mobile receivers get
						// ".m3u8" appended only when the HLS check passes.
						if (Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsMobileReceiver(Olymp.Sdk.Properties.CommonSettings.Instance.DLNACurrentDeviceType)) {
							if (Olymp.Sdk.Properties.CommonSettings.Instance.IsM3UPlaylist) {
								uri = item.ResourceUri.OriginalString + "playlist.m3u8";
								// The substring runs from the opening tag up to the closing tag,
								// so it holds the opening tag plus the old class.
								// "<upnp:class>object.item.videoItem</upnp:class>" thus becomes
								// "<upnp:class>object.item.playlistItem</upnp:class>".
								int start = item.ResourceUri.Metadata.IndexOf("<upnp:class>", StringComparison.OrdinalIgnoreCase);
								int end = item.ResourceUri.Metadata.IndexOf("</upnp:class>", StringComparison.OrdinalIgnoreCase);
								string upnpclass = item.ResourceUri.Metadata.Substring(start, end - start);
								string metadata = item.ResourceUri.Metadata.Replace(upnpclass, "<upnp:class>object.item.playlistItem");
								playlistEditor.Append(uri, metadata, null);
							}
							else {
								// The same transcoding flag is passed for both the audio and the
								// video argument.
								if (Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsHLS(Olymp.Sdk.Properties.CommonSettings.Instance.DLNACurrentDeviceType, isAudio,
										Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsDLNATranscoding, isVideo,
										Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsDLNATranscoding)) {
									uri = item.ResourceUri.OriginalString + ".m3u8";
								}
								playlistEditor.Append(uri, item.ResourceUri.Metadata, null);
							}

						}
						else {
							playlistEditor.Append(uri, item.ResourceUri.Metadata, null);
						}
                        // The following entry is appended only when shallOnlySetFirst is false and
                        // the next file resolves to at least one resource. That resolution goes
                        // through, and fills, the caches.
                        var appendedFollowingSong = false;
                        if(!shallOnlySetFirst && this.fileUrisVirtualUris.TryGetFollowing(item.VirtualUri, out VirtualUri followingVu)) { 

                            appendedFollowingSong = this.TryGetResourceUrisByVirtualUri(followingVu, out IEnumerable<ResourceUri> followingRus) && followingRus.Any();
                            if(appendedFollowingSong) {
                                playlistEditor.Append(followingRus.First().OriginalString, followingRus.First().Metadata, null);
                            }
                        }
                        // Flag 1 is used for a full apply and flag 8 when only the next entry is
                        // to be set.
                        uint flags = 0x00000001;
                        if(shallOnlySetNext) { flags = 0x00000008; }
                        // A next-only call with nothing following returns true without applying.
                        // The editor has already been cleared and given the current item at this
                        // point.
                        if(!appendedFollowingSong && shallOnlySetNext) { return retVal; }

						this.controller.WLShort(@"SITD, Uri:" + DebugHelper.DebugString(item.FileUri), false);

						// Times the first apply: a failure within 3 seconds may be retried once
						// after a transport Stop.
						System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
						try {
							this.controller.IssueStopCommandBeforeApplyPlaylist(shallOnlySetNext);
							mediaController.ApplyPlayList(flags);
							retVal = true;
						}
						catch (COMException ex) {
							// This first code is passed over without marking an error, both here
							// and in the nested handlers below.
							if (ex.ErrorCode != unchecked((int)0x8004079F) ) {
								bool error = false;
								// A retry happens only when the failure was quick or carried the
								// second code. For example, a failure after 4000 ms with some
								// other code is marked as an error without a retry.
								if (sw.ElapsedMilliseconds < 3000L || ex.ErrorCode == unchecked((int)0x80040DAC)) {
									try {
										this.avTransport.Stop();
										mediaController.ApplyPlayList(flags);
									}
									catch (COMException ex1) {
										// When the retry also fails with that code, transcoding is
										// toggled and auto-detect is re-armed. This happens at
										// most twice, and only with the Auto transcode type.
										// The HTTP cache is reset so the new mode takes effect.
										if (ex1.ErrorCode == unchecked((int)0x80040DAC) && DLNAStreamHelper.AutoDetectPlayingTimes < 2
											&& DLNAStreamHelper.DLNATranscodeType == Elnolin.Plugins.DLNA.ViewModels.TranscodeType.Auto) {
											// After the toggle the push reports false, while error
											// stays false, so the item is not recorded as failed.
											try {
												Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsDLNATranscoding = !Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsDLNATranscoding;
												Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsAutoDetectPlayingAgain = true;
												Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.AutoDetectPlayingTimes += 1;
												Elnolin.Plugins.DLNA.Helper.DLNAStreamHelper.IsForceGetMetadata = true;
												// The UPnP manager comes from the composition
												// container; if none is exported, the HTTP cache is
												// not reset.
												var upNPManager = Olymp.Sdk.CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
												if (upNPManager != null) {
													upNPManager.ResetHttpCacheInfo();
												}
												System.Diagnostics.Trace.TraceInformation("Set Playlist to Device error, auto detect again true");
												retVal = false;
											}
											catch (COMException ex2) {
												if (ex2.ErrorCode != unchecked((int)0x8004079F))
													error = true;
											}
										}
										else {
											if (ex1.ErrorCode != unchecked((int)0x8004079F))
												error = true;
										}
									}
								}
								else {
									error = true;
								}

								// A failed item is recorded, and while it is the current item no
								// remote report is accepted. The original COMException is rethrown
								// only when ClearAndAddRange set isReportError.
								if (error) {
									this.itemsSelectedLocally.AddItemWhichCouldNotBeSetToDevice(item);
									if (this.isReportError)
										throw;
								}
							}
						}
						catch (Exception ex) {
							// Exceptions other than COMException are traced and retVal stays true.
							// An exception rethrown from the COMException handler is not caught
							// here, since sibling catch clauses do not catch exceptions thrown
							// from one another.
							MHStackTrace.Instance.Trace(ex);
						}
					}
                }
            }finally {
                // Releases the runtime callable wrappers obtained from GetPlaylistEditor on every
                // exit, including the early returns.
                if(null != playlistEditor) { 
                    if (Marshal.IsComObject(playlistEditor)) Marshal.ReleaseComObject(playlistEditor);
                }
                if(null != mediaController) { 
                    if (Marshal.IsComObject(mediaController)) Marshal.ReleaseComObject(mediaController);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Null or NullUri gives the null item. Otherwise the file URI comes from the cache, which
        /// may trigger a batch lookup, and resource URIs come only from the resource cache with no
        /// server call, so they may be the null enumerable.
        /// </summary>
        CombinedUri CreateCombinedUri(VirtualUri vu) { 
            CombinedUri result;

            if (vu == VirtualUri.NullUri || vu == null) {
                result = CombinedUri.NullUri;
            }
            else {
                if (!this.fileUrisVirtualUris.TryGetValue(vu, out FileUri fu)) {
                    fu = FileUri.NullUri;
                }

                if (!this.resourceUrisByVirtualUris.TryGetValue(vu, out IEnumerable<ResourceUri> ru)) {
                    ru = ResourceUri.NullUriEnumerable;
                }

                result = new CombinedUri(vu, fu, ru);
            }

            return result;
        }

        /// <summary>
        /// The reverse lookup needs a resource equal to one stored earlier; an unknown track gives
        /// the null item.
        /// </summary>
        CombinedUri CreateCombinedUriFromTrackFromMediaServer(string trackFromMediaServer) {
            CombinedUri cu;
            if(this.virtualUrisByResourceUris.TryGetValue(new ResourceUri(trackFromMediaServer), out VirtualUri vu)) { 
                cu = this.CreateCombinedUri(vu);                    
            }else {
                cu = CombinedUri.NullUri;
            }
            return cu;
        }

        /// <summary>
        /// Acts only when the item has no resource yet; resolving it may call the server.
        /// </summary>
        void SetResourceUrisOfCombinedUri(CombinedUri cu) {
            if(cu.ResourceUri == ResourceUri.NullUri && 
                this.TryGetResourceUrisByVirtualUri(cu.VirtualUri, out IEnumerable<ResourceUri> resUris)) { 

                cu.SetResourceUris(resUris);
            }
        }

        /// <summary>
        /// Built from the previous and current item, which the CurrentItem setter keeps in step.
        /// </summary>
        DLNACurrentUriChangedEventArgs CreateCurrentUriChangedEventArgs() { 
            return new DLNACurrentUriChangedEventArgs( 
                this.PreviousItem.FileUri, this.CurrentItem.FileUri,
                this.PreviousItem.VirtualUri, this.CurrentItem.VirtualUri);
        }

        /// <summary>
        /// On a cache miss the server is asked once and the result is stored, even an empty array,
        /// so a failed resolution is not repeated until Clear or an options change empties the
        /// caches. Each resolved resource is also mapped back to its virtual URI for track reports.
        /// After storing, this returns true, so callers check Any().
        /// </summary>
        bool TryGetResourceUrisByVirtualUri(VirtualUri vu, out IEnumerable<ResourceUri> rus) {
            bool retVal = this.resourceUrisByVirtualUris.TryGetValue(vu, out rus);

            if(!retVal) { 
                var resUri = this.GetResourceUri(vu);
                rus = resUri != null ? new[] { resUri } : 
                    new ResourceUri[0];
                this.resourceUrisByVirtualUris[vu] = rus;
                foreach(ResourceUri u in rus) { 
                    this.virtualUrisByResourceUris[u] = vu;
                }
                retVal = this.resourceUrisByVirtualUris.TryGetValue(vu, out rus);
            }
            return retVal;
        }

        /// <summary>
        /// Binds the virtual URI on the media server with the device's customizer, picks the best
        /// resource for the device and transcode options, strips all other resources and serializes
        /// the object as DIDL XML metadata. It returns null for NullUri, when there is no best
        /// resource, or on any failure.
        /// </summary>
        ResourceUri GetResourceUri(VirtualUri virtualUri) { 
            if(virtualUri == VirtualUri.NullUri) { 
                return null;
            }

            ResourceUri ret = null;
            INMUPnPDidlObject didlObj = null;
            INMUPnPDidlObjectFactory didlObjFactory = null;
            INMUPnPDidlObjectResource bestResource = null;
            try {
                int attempts = 3;
                // Three attempts with a 500 ms sleep after each failure; three failures cost 1500
                // ms and leave didlObj null.
                while(attempts-- > 0) { 
                    try { 
                        this.mediaServer.BindMediaToServer(virtualUri.AbsoluteUri, 
                            this.clientDevice.GetCustomizer(), out didlObj);
                        break;
                    }catch(Exception ex) { 
                        System.Diagnostics.Trace.Fail("DLNAI:" + ex.ToString());
                    }
                    Thread.Sleep(500);
                }
                bestResource = DidlHelper.FindBestDidlObjectResourceForDevice(didlObj, 
                        this.clientDevice, DLNAPlayToDeviceController.TranscodeOptions);
                if(null != bestResource) {
                    // Resources are removed from index 0 until none remain, then only the best one
                    // is added, so the metadata describes just that resource.
                    while(didlObj.GetResourceCount() > 0) { 
                        didlObj.RemoveResource(didlObj.GetResource(0));
                    }
                    didlObj.AddResource(bestResource);
                    string newResourceUri = bestResource.GetResourceUri(); 
                    didlObjFactory = new NMUPnPDidlObjectFactoryClass();
                    var didlObjects = didlObjFactory.CreateDidlObjectList();
                    didlObjects.PushBack(didlObj);
                    string metadata = didlObjFactory.SerializeDidlObjectsToXml(didlObjects.GetEnumerator(), "*");
                    System.Diagnostics.Trace.TraceInformation(@"Get resource URI virtualUri.AbsoluteUri {0} metadata {1}", virtualUri.AbsolutePath, metadata);
                    // The duration is read from the DIDL object and carried on the resource for
                    // CurrentItemDidlDuration.
                    ret = new ResourceUri(newResourceUri, metadata, DidlHelper.GetDuration(didlObj));
                }
            }catch(Exception ex) { 
                System.Diagnostics.Trace.Fail("DLNAI:" + ex.ToString());
            }finally { 
                // Releases the COM wrappers created or returned above, whether or not resolution
                // succeeded.
                if(null != didlObjFactory) {
                    if (Marshal.IsComObject(didlObjFactory)) Marshal.ReleaseComObject(didlObjFactory);
                    didlObjFactory = null;
                }
                if(null != didlObj) {
                    if (Marshal.IsComObject(didlObj)) Marshal.ReleaseComObject(didlObj);
                    didlObj = null;
                }
                if(null != bestResource) {
                    if (Marshal.IsComObject(bestResource)) Marshal.ReleaseComObject(bestResource);
                    bestResource = null;
                }
            }
            return ret;
        }

        /// <summary>
        /// Only queues the files; virtual URIs are looked up lazily on first access.
        /// </summary>
        void AddRange(IEnumerable<FileUri> fus) {
            this.fileUrisVirtualUris.AddRange(fus);
        }
		/// <summary>
		/// Compared with each report's capture time, so reports are handled only in time order.
		/// </summary>
		System.DateTime lastTimestamp = DateTime.Now;

		/// <summary>
		/// Reverse map from resource to virtual URI, used to identify tracks reported by the media
		/// server.
		/// </summary>
		IDictionary<ResourceUri, VirtualUri> virtualUrisByResourceUris = new Dictionary<ResourceUri, VirtualUri>();
        /// <summary>
        /// Forward map from virtual to resource URIs. Both maps are filled only by
        /// TryGetResourceUrisByVirtualUri and emptied by Clear and transcode option changes.
        /// </summary>
        IDictionary<VirtualUri, IEnumerable<ResourceUri>> resourceUrisByVirtualUris = new Dictionary<VirtualUri, IEnumerable<ResourceUri>>();

        CombinedUri currentItem;
        /// <summary>
        /// Changed only by the CurrentItem setter and Clear; it feeds the UriChanged event
        /// arguments.
        /// </summary>
        CombinedUri PreviousItem;
        /// <summary>
        /// When true, a failed playlist apply rethrows its COMException to the caller.
        /// </summary>
        bool isReportError;

        /// <summary>
        /// Holds recent local selections and failed items, used to tell device-side changes from
        /// reports of local selections.
        /// </summary>
        SelectedLocallyHelper itemsSelectedLocally = new SelectedLocallyHelper();

        INMUPnPAVTransport avTransport;
        INMMediaServer mediaServer;
        INMMSClientDevice clientDevice;
        DLNAPlayToDeviceController controller;

		/// <summary>
		/// Holds playlist order and the lazy file-to-virtual mapping.
		/// </summary>
		FileUrisVirtualUrisCache fileUrisVirtualUris = null;
        /// <summary>
        /// The setter does nothing when the value is equal by Equals. Otherwise it shifts the old
        /// item to PreviousItem and mirrors the new one into the helper, which compares track
        /// reports against it.
        /// </summary>
        public CombinedUri CurrentItem { 
            get { 
                return this.currentItem;
            }
            set { 
                if(!this.currentItem.Equals(value)) {
                    this.PreviousItem = this.currentItem;
                    this.currentItem = value;
                    this.itemsSelectedLocally.CurrentItem = this.currentItem;
                }
            }
        }		

        private sealed partial class FileUrisVirtualUrisCache {
            /// <summary>
            /// Maps playlist files to virtual URIs lazily: allFileUris keeps playlist order,
            /// uncachedFileUris holds files not yet looked up, and lookups move batches from the
            /// uncached list into two dictionaries.
            /// </summary>
            public FileUrisVirtualUrisCache(Elnolin.Plugins.DLNA.Data.UPnPDataProvider upnpDataProvider) { 
                this.myDataProvider = upnpDataProvider;
            }

            /// <summary>
            /// Both lists receive the same sequence, duplicates included.
            /// </summary>
            public void AddRange(IEnumerable<FileUri> fus) { 
                this.uncachedFileUris.AddRange(fus);
                this.allFileUris.AddRange(fus);
            }

            public void Clear() { 
                this.fileUrisByVirtualUris.Clear();
                this.virtualUrisByFileUris.Clear();
                this.uncachedFileUris.Clear();
                this.allFileUris.Clear();
            }

            /// <summary>
            /// A lookup by virtual URI cannot tell which file is wanted, so it loads batches from
            /// the head of the uncached list until it finds a match or the list is empty. With 120
            /// uncached files, each batch takes up to 50, so at most three batches are read.
            /// </summary>
            public bool TryGetValue(VirtualUri vu, out FileUri fu) {
                bool retVal = this.fileUrisByVirtualUris.TryGetValue(vu, out fu);
                while(!retVal && this.uncachedFileUris.Any()) { 
                    this.ReadValuesIntoCache(this.uncachedFileUris[0], out bool hasTemporaryItems);
                    retVal = this.fileUrisByVirtualUris.TryGetValue(vu, out fu);
                }
                return retVal;
            }

            /// <summary>
            /// On a miss, loads the batch around that file. The batch always maps the requested
            /// file, either to a found or to a temporary virtual URI, so the second lookup succeeds
            /// unless the batch lookup throws.
            /// </summary>
            public bool TryGetValue(FileUri fu, out VirtualUri vu) { 
                bool retVal = this.virtualUrisByFileUris.TryGetValue(fu, out vu);
                if(!retVal) { 
                    bool hasTemporaryItems = false;
                    this.ReadValuesIntoCache(fu, out hasTemporaryItems);
                    retVal = this.virtualUrisByFileUris.TryGetValue(fu, out vu);
                }
                return retVal;
            }

            /// <summary>
            /// Gives the entry after the first occurrence of the file in playlist order. For [a, b,
            /// c], b gives c, while c or an unknown file gives false with NullUri.
            /// </summary>
            public bool TryGetFollowing(VirtualUri vu, out VirtualUri following) {
                following = VirtualUri.NullUri;
                bool retVal = this.TryGetValue(vu, out FileUri fu);
                if(retVal) {
                    retVal = false;
					int index = this.allFileUris.IndexOf(fu);
                    if(index > -1 && (++index < this.allFileUris.Count())) {
                        FileUri fileUri = this.allFileUris[index];
                        retVal = this.TryGetValue(fileUri, out following);
                    }
                }
                return retVal;
            }

            /// <summary>
            /// False when either list is null or the counts differ; otherwise compares element by
            /// element in order.
            /// </summary>
            internal bool AreSameUrisAsLastTime(IEnumerable<Uri> uris) {
                bool result = false;
                if(uris != null && this.allFileUris != null &&
                    this.allFileUris.Count() == uris.Count()) {

                    result = true;
                    int cnt = -1;
                    foreach(var u in uris) { 
                        if(this.allFileUris[++cnt] != u) {
                            result = false;
                            break;
                        }
                    }
                }
                return result;
            }

            internal List<FileUri> AllFileUris { get { return this.allFileUris; } }

            /// <summary>
            /// Merges the batch results into both dictionaries, overwriting any existing mapping
            /// for the same key.
            /// </summary>
            void ReadValuesIntoCache(FileUri fu, out bool hasTemporaryItems) {

                IEnumerable<FileUri> localFileUris = this.GetBatchOfUncachedFileUris(fu);
                var virtualUris = FileUrisVirtualUrisCache.GetVirtualUrisForFileUrisBatch(myDataProvider, localFileUris);
                hasTemporaryItems = false;
                foreach(var keyVal in virtualUris) { 
                    var virtualUri = keyVal.Value; 
                    this.fileUrisByVirtualUris[virtualUri] = keyVal.Key;
                    this.virtualUrisByFileUris[keyVal.Key] = virtualUri;
                }
                
            }

			/// <summary>
			/// Runs on the local media library's dispatcher. It first filters file records by name
			/// without extension inside the query, then narrows them case-insensitively by absolute
			/// URI in memory after AsEnumerable. Found file ids go to the data provider for virtual
			/// URIs keyed by absolute URI; files with none get a temporary item, so every input URI
			/// gets an entry.
			/// </summary>
			private static Dictionary<FileUri, VirtualUri> GetVirtualUrisForFileUrisBatch(Elnolin.Plugins.DLNA.Data.UPnPDataProvider dataProvider, IEnumerable<Uri> localFileUris) {

				//      Here we assume localFileUris has no null items to simplfy null checks.

				if( null == localFileUris) 
					localFileUris = new Uri[0];

                IEnumerable<string> filenames = new HashSet<string>( localFileUris.Select(uri  => Path.GetFileNameWithoutExtension(uri.LocalPath)) );                
                var absoluteUris= new HashSet<string>( localFileUris.Select(uri  => uri.AbsoluteUri) );

                var mediaLib = Ellemex.MediaLibrary.MediaLibraries.LocalLibrary;
				var result = new Dictionary<FileUri, VirtualUri>();

				Stopwatch batchStopwatch = Stopwatch.StartNew();
				Stopwatch libraryStopwatch = new Stopwatch();

                mediaLib.Invoke((mediaLibrary) => {
                    libraryStopwatch.Start();
                    var fileItems = mediaLibrary.Entities.File
                        .Where( f =>    filenames   .Contains(f.FileName)               )
                        .AsEnumerable()
                        .Where( f =>             absoluteUris.Contains(f.Uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase) )
                        .Select( f => new { File = f, PKFile = f.PKFile, AbsoluteUri = f.Uri.AbsoluteUri } )
                        .ToList();
                    var virtualUris = dataProvider.FindVirtualUrisForFileIds( 
                            fileItems.Select( a => new Tuple<long,string>(a.PKFile, a.AbsoluteUri) ) ); 

                    foreach(Uri localFileUri in localFileUris) {

                        // [String Key, VirtualUri Value]
                        virtualUris.TryGetValue(localFileUri.AbsoluteUri, out VirtualUri virtualUri);
                        if(virtualUri == null) {
                            virtualUri = dataProvider.AddTemporaryItem(new Elnolin.Plugins.DLNA.Data.UPnPFileItem(localFileUri));
                        }
                        // The batch comes from a HashSet, so no key is added twice.
                        result.Add(new FileUri(localFileUri), virtualUri);
                    }
					libraryStopwatch.Stop();
                },DispatcherPriority.Normal );

                batchStopwatch.Stop();

				return result;
			}
            /// <summary>
            /// The batch is the requested file plus up to 50 uncached entries, starting 15 before
            /// its position. At index 40 it skips 25 and takes positions 25 to 74; at index 5 the
            /// negative skip counts as 0 and it takes positions 0 to 49. A file not in the uncached
            /// list forms a batch of one.
            /// </summary>
            private IEnumerable<FileUri> GetBatchOfUncachedFileUris(FileUri fu) {

                HashSet<FileUri> result = new HashSet<FileUri>();
                result.Add(fu);
                int index = this.uncachedFileUris.IndexOf(fu);
                if(index != -1) {
                    const int PAGESIZE = 16;
                    result.UnionWith( this.uncachedFileUris
                            .Skip((index + 1) - PAGESIZE)
                            .Take(FileUrisVirtualUrisCache.batchSize)
                        );
                }
                // Except removes every batch member and also collapses duplicate entries left in
                // the uncached list.
                this.uncachedFileUris = this.uncachedFileUris.Except(result).ToList();
                return result;                
            }
    
            /// <summary>
            /// Window length used by GetBatchOfUncachedFileUris.
            /// </summary>
            const int batchSize = 50;
            Elnolin.Plugins.DLNA.Data.UPnPDataProvider myDataProvider;
            IDictionary<VirtualUri, FileUri> fileUrisByVirtualUris = new Dictionary<VirtualUri, FileUri>();
            IDictionary<FileUri, VirtualUri> virtualUrisByFileUris = new Dictionary<FileUri, VirtualUri>();

            /// <summary>
            /// Shrinks with each batch; once empty, virtual-URI lookups stop loading.
            /// </summary>
            List<FileUri> uncachedFileUris = new List<FileUri>();
            List<FileUri> allFileUris = new List<FileUri>();
        }// FileUrisVirtualUrisCache 
        /// <summary>
        /// Tells a device-side track change apart from a report of an item chosen here, and
        /// remembers items whose push failed.
        /// </summary>
        private sealed class SelectedLocallyHelper {

            public SelectedLocallyHelper() { 
                this.Clear();
            }

            /// <summary>
            /// The queue grows here and is trimmed only when it is checked.
            /// </summary>
            public void Add(CombinedUri cu) { 
                this.locallySelected.Enqueue(cu);
            }
            
            /// <summary>
            /// Stores the failure time; only membership of the item is checked below.
            /// </summary>
            public void AddItemWhichCouldNotBeSetToDevice(CombinedUri cu) {
                this.errorItems[cu] = DateTime.Now;
            }

            public CombinedUri CurrentItem { get; set; }

            /// <summary>
            /// Trims the queue to the two newest selections before searching it.
            /// </summary>
            public bool HasBeenSelectedLocallyLately(CombinedUri cu) { 
                this.ClearOldItems(locallySelectedMaxCount);
                bool retVal = false;
                foreach(var item in this.locallySelected) {
                    if(item.Equals(cu)) { 
                        retVal = true;
                        break;
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Suppose A then B were selected locally and B is current. A report of A is not
            /// current and not null, but A is among the last two selections, so it returns false.
            /// After a third selection C, A drops out and a report of A counts. A report equal to
            /// the current item trims the queue to one entry.
            /// </summary>
            public bool IsFreshlySelectedByRemoteControlOnDevice(CombinedUri cuFromMediaServer) { 
                bool retVal = !cuFromMediaServer.Equals(this.CurrentItem) && !cuFromMediaServer.Equals(CombinedUri.NullUri);
                if(retVal) { 
                    retVal = !this.HasBeenSelectedLocallyLately(cuFromMediaServer);
                }                
                if(cuFromMediaServer.Equals(this.CurrentItem)) {
                    this.ClearOldItems(currentItemMaxCount);
                }
                if (retVal && this.errorItems.ContainsKey(this.CurrentItem)) {
                    retVal = false;
                }
                
                return retVal;
            }

            public void Clear() { 
                this.locallySelected.Clear();
                this.errorItems.Clear();
                this.CurrentItem = CombinedUri.NullUri;
            }

            /// <summary>
            /// Oldest selections are dequeued first.
            /// </summary>
            void ClearOldItems(int numberToLeave) { 
                while(this.locallySelected.Count() > numberToLeave) {
                    this.locallySelected.Dequeue();
                }
            }
            
            /// <summary>
            /// Depth of local history consulted when judging a report.
            /// </summary>
            const int locallySelectedMaxCount = 2;
            /// <summary>
            /// History kept after the device confirms the current item.
            /// </summary>
            const int currentItemMaxCount = 1;

            Queue<CombinedUri> locallySelected = new Queue<CombinedUri>();
            Dictionary<CombinedUri, DateTime>  errorItems = new Dictionary<CombinedUri, DateTime>();
        }// SelectedLocallyHelper
        
        /// <summary>
        /// Holds the manager only through a WeakReference, so the handler on the static
        /// TranscodeOptions does not keep it alive. When the manager has been collected, the next
        /// option change unsubscribes.
        /// </summary>
        private sealed class TranscodeOptionsWeakCoupling {
            internal TranscodeOptionsWeakCoupling(DLNAPlayToPlaylistManager m) { 
                this.weakPlaylistManager = new WeakReference(m);
                if(DLNAPlayToDeviceController.TranscodeOptions is System.ComponentModel.INotifyPropertyChanged) {
                    ((System.ComponentModel.INotifyPropertyChanged)DLNAPlayToDeviceController.TranscodeOptions).
                        PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(controller_optionsChanged);
                }
            }

            internal void controller_optionsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { 
                DLNAPlayToPlaylistManager m = this.weakPlaylistManager.Target as DLNAPlayToPlaylistManager;
                if(m != null) { 
                    m.controller_optionsChanged(sender, e);
                }else { 
                    this.Dispose();
                }
            }

            internal void Dispose() { 
                // Removal works because a new delegate for the same target and method equals the
                // one that was added.
                if(DLNAPlayToDeviceController.TranscodeOptions is System.ComponentModel.INotifyPropertyChanged) {
                    ((System.ComponentModel.INotifyPropertyChanged)DLNAPlayToDeviceController.TranscodeOptions).
                        PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(controller_optionsChanged);
                }
            }

            WeakReference weakPlaylistManager;
        }// TranscodeOptionsWeakCoupling

        /// <summary>
        /// Created after Clear in the constructor and disposed with the manager.
        /// </summary>
        TranscodeOptionsWeakCoupling weakCoupling;
        /// <summary>
        /// Lock object for all playlist, cache and current-item state.
        /// </summary>
        object guard = new object();
    }// DLNAPlayToPlaylistManager
}//MediaController.PlayTo.DLNA
