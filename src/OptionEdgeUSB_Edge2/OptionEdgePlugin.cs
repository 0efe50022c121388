/*
 * Drives a serial AT-command GPRS modem and exposes connection, network selection, radio, SIM, SMS
 * and phonebook operations over it. OpenDevice opens the port, powers the radio, reads SIM state,
 * registers with the network and starts a background thread that polls registration, operator,
 * signal strength and SMS and raises the matching events. Public operations set
 * isCriticalActRunning under a lock on the instance, and the poller skips or drops modem queries
 * while it is set. Each modem command holds a Monitor on the modem object, mostly through timed
 * TryEnter, so a busy modem usually yields a default result rather than a block. Connect closes
 * the serial port while RAS dials over it, and Disconnect reopens it.
 */
using System;
using System.IO.Ports;
using BugsHandler;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using ZMUtilities;
using CyreZo;

namespace CyreZo
{
	/// <summary>
	/// Summary description for OptionEdge.
	/// </summary>
	public class OptionEdgePlugin : DevicePlugin, IConnection, INetworkSelection, IRadio, ISIM, IWirelessNetworkState, INetworkState, ISwitchableNetwork, ISMS, IPhonebook
	{
		/// <summary>
		/// Receives the exceptions that are caught throughout the class. Many public methods log
		/// and return a failure value instead of throwing; Connect, Disconnect and setPDPContext
		/// let the caller see failures.
		/// </summary>
		private BugsHandler.BugsHandler bugHandler;
		//Open called flag;
		private bool openCalled = false;
		
		//Modem and Network objects.
		private ATBasedModem modem;

		/// <summary>
		/// Created unstarted in the constructor and started once, at the end of OpenDevice.
		/// </summary>
		private Thread thrdOptionEdge;	
		/// <summary>
		/// Controls only the inner polling loop; clearing it does not end the thread, which keeps
		/// waking on the outer loop until shutdownDevice is set.
		/// </summary>
		private bool continueThread = true;
		/// <summary>
		/// Becomes true only when ConfigureSMS reads a usable service-centre number; until then the
		/// poller and SendSMS retry configuration.
		/// </summary>
		private bool smsConfigured = false;
		/// <summary>
		/// Signalled by CloseDevice; the outer polling loop's timed wait returns true and the
		/// thread ends.
		/// </summary>
		private ManualResetEvent shutdownDevice;

		#region Events Declaration.
		private StateChangedDelegate DeviceInitializedDelegate;
		private StateChangedDelegate ConnectionStateChangedDelegate;
		private StateChangedDelegate NetworkSelectedDelegate;
		private TrafficOccurredDelegate TrafficOccurredDelegate;
		private NetworkStateChangedDelegate NetworkStateChangedDelegate;
		private StateChangedDelegate SIMSecurityEventOccurredDelegate;
		private SignalStrengthDelegate SignalStrengthChangedDelegate;
		private StateChangedDelegate NetworkSwitchedDelegate;
		private SMSArrivedDelegate SMSArrivedDelegate;

		#region Device Init
		/// <summary>
		/// The Synchronized accessors on this and the other explicit events lock on the instance,
		/// which is the same object the flag updates lock through Monitor.Enter(this), so
		/// subscribing briefly contends with those updates. The private delegate fields above hold
		/// the subscriber lists that the raise methods walk.
		/// </summary>
		public override event StateChangedDelegate DeviceInitialized
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.DeviceInitializedDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.DeviceInitializedDelegate -= value; }
		}
		#endregion
		#region NetworkSelected
		public event StateChangedDelegate NetworkSelected
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.NetworkSelectedDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.NetworkSelectedDelegate -= value; }
		}
		#endregion
		#region ConnectionStateChanged
		public event StateChangedDelegate ConnectionStateChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.ConnectionStateChangedDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.ConnectionStateChangedDelegate -= value; }
		}
		#endregion
		#region NetworkSwitched
		public event StateChangedDelegate NetworkSwitched
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.NetworkSwitchedDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.NetworkSwitchedDelegate -= value; }
		}
		#endregion
		#region SIMSecurityEventOccurred
		public event StateChangedDelegate SIMSecurityEventOccurred
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.SIMSecurityEventOccurredDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.SIMSecurityEventOccurredDelegate -= value; }
		}
		#endregion
		#region SignalStrengthChanged
		public event SignalStrengthDelegate SignalStrengthChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.SignalStrengthChangedDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.SignalStrengthChangedDelegate -= value; }
		}
		#endregion
		#region TrafficOccurred
		public event TrafficOccurredDelegate TrafficOccurred
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.TrafficOccurredDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.TrafficOccurredDelegate -= value; }
		}
		#endregion
		#region NetworkStateChanged
		public event NetworkStateChangedDelegate NetworkStateChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.NetworkStateChangedDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.NetworkStateChangedDelegate -= value; }
		}
		#endregion
		#endregion

		#region Control Vars
		/// <summary>
		/// A single Gen25Network that the poller, SelectNetwork and the Enabled setter update in
		/// place; events read its TypeOfNetwork, and Selected and ActiveState return it or its
		/// state.
		/// </summary>
		private Network curNetwork = null;
		/// <summary>
		/// Starts as Auto and switches to Manual after a successful SelectNetwork; nothing in this
		/// class sets it back.
		/// </summary>
		private NetworkSelectionMode curNetSelMode = NetworkSelectionMode.Auto;
		/// <summary>
		/// Updated in place through setStatus by OpenDevice and the credential methods, and
		/// replaced wholesale by OpenDevice's PIN read or the SIMStatus setter.
		/// </summary>
		private SIMStateTypes simState = SIMStateTypes.NOT_FOUND;
		private SMSSettings smsConfig = null;
		/// <summary>
		/// Passed to the modem when reading phonebook settings; it is never reassigned after this
		/// initializer.
		/// </summary>
		private string phoneBook = "";
		/// <summary>
		/// Caches the first phonebook summary GetMemorySettings builds; GetEntries reads its
		/// TotalLocations.
		/// </summary>
		private PhonebookMemory pbookSummary = null;
		/// <summary>
		/// True only between the "Connected." state change and the next one. While true the poller
		/// skips all modem work and SMS calls are refused, since the serial port is closed for
		/// dial-up.
		/// </summary>
		private bool connected = false;
		/// <summary>
		/// These identity strings are read from the modem only while empty and then reused by
		/// RefreshDeviceData.
		/// </summary>
		private string strManufacturer;
		private string strModelId;
		private string strRevId;
		private string strSerialNo;
		private BandsCollection bands;
		private RASConnection rasCon;
		/// <summary>
		/// Its IPAddress is filled by RAS on connect or on the first traffic report and cleared on
		/// any other connection state.
		/// </summary>
		private CurrentConnectionInfo curConInfo = new CurrentConnectionInfo();
		#endregion

		/// <summary>
		/// The polling thread and the RAS traffic subscription are set up here but the modem is not
		/// touched; OpenDevice does that. CloseDevice removes the RAS subscription and disposes the
		/// connection.
		/// </summary>
		public OptionEdgePlugin(Device device) : base(device)
		{
			bugHandler = new BugsHandler.BugsHandler();
			shutdownDevice = new ManualResetEvent(false);
			thrdOptionEdge = new Thread(new ThreadStart(runOptionEdgeProcesses));
			thrdOptionEdge.IsBackground = true;
			rasCon = new RASConnection();
			rasCon.TrafficOccurred += new TrafficOccurredDelegate(onRASTrafficOccurred);
			curNetwork = new Gen25Network();
			smsConfig = new SMSSettings();
		}

		#region Thread

		/// <summary>
		/// The outer loop waits on shutdownDevice for 5 s at a time; the inner loop does the
		/// polling while continueThread is true. The tracked-state locals are re-created at each
		/// outer pass, so any break out of the inner loop resets them to UNKNOWN or ZERO and the
		/// next registered reading is treated as a fresh transition.
		/// </summary>
		private void runOptionEdgeProcesses()
		{
			try
			{
				while(!shutdownDevice.WaitOne(5000, false)) 
				{
					int counter = 0;
					SignalStrengthType currentSignalStrength = SignalStrengthType.ZERO;
					SignalStrengthType newSignalStrength = SignalStrengthType.ZERO;
					string providerName = "";
					NetworkStateType newNetRegState = NetworkStateType.STATE_UNKNOWN;
					NetworkStateType currentNetworkState = NetworkStateType.STATE_UNKNOWN;
					NetworkStateType newGPRSRegState = NetworkStateType.STATE_UNKNOWN;
					NetworkStateType currentGPRSRegState = NetworkStateType.STATE_UNKNOWN;

					// One iteration sleeps 500 ms after the signal check, 500 ms before the SMS
					// check and 500 ms at the end when connected is false, then 2000 ms, plus
					// modem time; with registration the period is about 3.5 s (500 + 500 + 500 +
					// 2000).
					for(;continueThread;)
					{
						counter++;

						if(!continueThread)
							break;

						// isReady is set by OpenDevice and enabled by OpenDevice and the Enabled
						// setter; polling runs only when both are true.
						if(isReady && enabled)
						{
							try
							{
								// While a dial-up connection holds the port nothing is queried;
								// the iteration only sleeps.
								if(connected == false)
								{
									//Check Network State
									if(counter < 3 || counter % 5 == 0)
									{
										// Registration is polled on iterations 1, 2, 5, 10, 15 and
										// so on: counter < 3 catches the first two and counter % 5
										// == 0 every fifth after that. isCriticalActRunning is
										// rechecked before and after each query so a result
										// fetched while a public operation ran is dropped rather
										// than acted upon.
										if(!isCriticalActRunning)
										{
											//Fetch Network state
											newNetRegState = getNetRegState();

											if(!isCriticalActRunning)
											{
												//Change state of network to indicate networkState
												if(newNetRegState == NetworkStateType.STATE_REGISTERED)
												{
													// GPRS state and provider are read only on the
													// transition into registration; while
													// currentNetworkState stays REGISTERED this block is
													// not re-entered until a reading of UNAVAILABLE
													// resets it.
													if(currentNetworkState == NetworkStateType.STATE_UNKNOWN || currentNetworkState == NetworkStateType.STATE_UNAVAILABLE)
													{
														newGPRSRegState = getGPRSRegState();

														if(!isCriticalActRunning)
														{
															providerName = getNetworkProvider();

															if(!isCriticalActRunning)
															{
																// The network state is recorded as registered even
																// when GPRS is not yet registered, so the switch and
																// available events below fire only if GPRS
																// registration is seen during this same transition.
																currentNetworkState = newNetRegState;
																if(newGPRSRegState == NetworkStateType.STATE_REGISTERED)
																{
																	if(currentGPRSRegState == NetworkStateType.STATE_UNKNOWN || currentGPRSRegState == NetworkStateType.STATE_UNAVAILABLE)
																	{
																		// MCC and MNC are cleared because only the operator
																		// name is read here. Zeroing the signal both on
																		// curNetwork and in the local means any nonzero RSSI
																		// read afterwards counts as a change and is
																		// announced.
																		currentGPRSRegState = newGPRSRegState;
																		((Gen25Network) curNetwork).Name = providerName;
																		((Gen25Network) curNetwork).MNC = "";
																		((Gen25Network) curNetwork).MCC = "";
																		((Gen25Network) curNetwork).SignalStrength = currentSignalStrength = SignalStrengthType.ZERO;
																		curNetwork.State = NetworkStateType.STATE_REGISTERED;

																		//Network switch event between two different networks or restore.
																		onNetworkSwitched(10803, "Network switched.");
																		// Both events go out through BeginInvoke on pool
																		// threads with no ordering guarantee; the pause lets
																		// the switch notification start before the
																		// availability one.
																		Thread.Sleep(250);
																		onNetworkStateChanged(10602, "Network available.", curNetwork.State);
																	}
																}
																else if(newGPRSRegState == NetworkStateType.STATE_UNAVAILABLE && currentGPRSRegState == NetworkStateType.STATE_REGISTERED)
																{
																	currentGPRSRegState = newGPRSRegState;
																	((Gen25Network) curNetwork).Name = "";
																	((Gen25Network) curNetwork).MNC = "";
																	((Gen25Network) curNetwork).MCC = "";
																	((Gen25Network) curNetwork).SignalStrength = currentSignalStrength = SignalStrengthType.ZERO;
																	curNetwork.State = NetworkStateType.STATE_UNAVAILABLE;
																	onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
																}
															}
														}
													}
												}
												else if(newNetRegState == NetworkStateType.STATE_UNAVAILABLE && currentNetworkState == NetworkStateType.STATE_REGISTERED)
												{
													//Became Unavailable, no network
													currentNetworkState = newNetRegState;
													// Dropping GPRS together with the network ensures
													// the next registration re-reads GPRS state and the
													// provider.
													currentGPRSRegState = NetworkStateType.STATE_UNAVAILABLE;
													((Gen25Network) curNetwork).Name = "";
													((Gen25Network) curNetwork).MNC = "";
													((Gen25Network) curNetwork).MCC = "";
													((Gen25Network) curNetwork).SignalStrength = currentSignalStrength = SignalStrengthType.ZERO;
													curNetwork.State = NetworkStateType.STATE_UNAVAILABLE;
													onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
												}
											}
										}
									}

									//Check signal strength  
									if(!isCriticalActRunning)
									{
										// Signal strength is read only while registered, on the
										// same 1, 2, 5, 10… schedule as registration.
										if(currentNetworkState == NetworkStateType.STATE_REGISTERED)
										{
											if(!continueThread)
												break;

											Thread.Sleep(500);

											if(counter < 3 || counter % 5 == 0)
											{
												if(!isCriticalActRunning)
												{
													newSignalStrength = getRssi();
													// Breaking here leaves the inner loop, so after the
													// 5 s outer wait every tracked local restarts at
													// UNKNOWN or ZERO and registration events may be
													// raised again.
													if(isCriticalActRunning)
														break;

													// Only a change is announced; repeated identical
													// readings raise nothing.
													if(currentSignalStrength != newSignalStrength)
													{
														currentSignalStrength = newSignalStrength;
														((Gen25Network) curNetwork).SignalStrength = currentSignalStrength;
														onSignalStrengthChanged(currentSignalStrength);
													}
												}
											}
										}
									}



									if(!continueThread)
										break;

									Thread.Sleep(500);

									// SMS is checked every fourth iteration (4, 8, 12…) and only
									// while registered and no public operation is running.
									if(counter % 4 == 0 && currentNetworkState == NetworkStateType.STATE_REGISTERED && !isCriticalActRunning)
									{
										//Check SMS
										SMSInfo[] messages = null;

										// Configuration is retried here until it succeeds;
										// ConfigureSMS sets and clears isCriticalActRunning
										// itself, which is why the flag is tested again after it.
										if(!smsConfigured)
											ConfigureSMS();

										// Messages are read only when the SIM's Ready flag is set.
										if(!isCriticalActRunning && smsConfigured && simState.getStatus(SIMStateType.Ready))
										{
											// Any non-empty batch is raised as SMSArrived; nothing
											// here tracks which messages were already reported.
											messages = ReadAllSMS(SMSFlag.All);
											if(messages != null && messages.Length > 0)
												onSMSArrived(messages);
										}
									}
								}



								if(!continueThread)
									break;

								Thread.Sleep(500);
							}
							catch(Exception Fault)
							{
								// An exception inside one iteration is logged and polling
								// continues after the 2 s sleep.
								bugHandler.Log(Fault, Errors.AssemblyName);
							}
						}
						else if(isReady && !enabled)
						{
							//Reset network states to unavailable
							if(currentNetworkState == NetworkStateType.STATE_REGISTERED)
								currentNetworkState = NetworkStateType.STATE_UNAVAILABLE;

							// Resetting the locals while the radio is off means that once power
							// returns the first registered reading is a fresh transition and the
							// provider and events are fetched and raised again. No events are
							// raised here; the Enabled setter raises its own.
							if(currentGPRSRegState == NetworkStateType.STATE_REGISTERED)
								currentGPRSRegState = NetworkStateType.STATE_UNAVAILABLE;

							if(currentSignalStrength != SignalStrengthType.ZERO)
								currentSignalStrength = SignalStrengthType.ZERO;

							providerName = "";
						}

						// This sleep also runs while the device is not ready, so readiness is
						// rechecked every 2 s.
						Thread.Sleep(2000);
					}
				}
			}
			catch(Exception Fault)
			{
				// An exception escaping the loops, including the abort CloseDevice may issue, is
				// logged and ends the thread.
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
		}

		/// <summary>
		/// Only the inner loop stops; the thread stays alive in the outer loop until shutdownDevice
		/// is signalled.
		/// </summary>
		private void stopThread()
		{
			
			try
			{
				Monitor.Enter(this);
				continueThread = false;
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// OpenDevice calls this just before starting the thread so the inner loop runs from the
		/// first outer pass.
		/// </summary>
		private void startThread()
		{
			try
			{
				Monitor.Enter(this);
				continueThread = true;
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		#endregion

		#region Events State Change Methods

		/// <summary>
		/// Handlers run synchronously on the caller's thread with WAN as the network type; an
		/// exception from one handler skips the remaining ones and is logged.
		/// </summary>
		private void onDeviceInitialized(int code, string message)
		{
			try
			{
				//Message Initialized
				if(DeviceInitializedDelegate != null)
				{
					foreach(StateChangedDelegate eventDelegate in DeviceInitializedDelegate.GetInvocationList())
						eventDelegate(NetworkType.WAN, code, message);
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
		}

		/// <summary>
		/// BeginInvoke accepts only a delegate with a single target, so each subscriber is taken
		/// from the invocation list and started on its own pool thread; the caller does not wait
		/// for them.
		/// </summary>
		private void onNetworkSwitched(int code, string message)
		{
			try
			{
				if(NetworkSwitchedDelegate != null)
				{
					foreach(StateChangedDelegate asynDelegate in NetworkSwitchedDelegate.GetInvocationList())
						asynDelegate.BeginInvoke(curNetwork.TypeOfNetwork, code, message, null, null);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
		}

		/// <summary>
		/// Delivered asynchronously per subscriber like the switch event, carrying the new state
		/// alongside the code and message.
		/// </summary>
		private void onNetworkStateChanged(int code, string message, NetworkStateType newState)
		{
			try
			{
				if(NetworkStateChangedDelegate != null)
				{
					foreach(NetworkStateChangedDelegate asynDelegate in NetworkStateChangedDelegate.GetInvocationList())
						asynDelegate.BeginInvoke(curNetwork.TypeOfNetwork, code, message, newState, null, null);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
		}

		private void onSignalStrengthChanged(SignalStrengthType enNewRssi)
		{
			try
			{
				if(SignalStrengthChangedDelegate != null)
				{
					foreach(SignalStrengthDelegate asynDelegate in SignalStrengthChangedDelegate.GetInvocationList())
						asynDelegate.BeginInvoke(curNetwork.TypeOfNetwork, enNewRssi, null, null);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
		}

		private void onRASTrafficOccurred(NetworkType networkType, int sentbytes, int recdbytes)
		{
			try
			{
				if(curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
					rasCon.GetConnectionInfo(ref curConInfo.IPAddress);

				if(TrafficOccurredDelegate != null)
				{
					foreach(TrafficOccurredDelegate asynDelegate in TrafficOccurredDelegate.GetInvocationList())
						asynDelegate.BeginInvoke(curNetwork.TypeOfNetwork, sentbytes, recdbytes, null, null);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
		}

		/// <summary>
		/// Synchronous like the initialization event; during OpenDevice these handlers run on the
		/// opening thread while isCriticalActRunning is still set.
		/// </summary>
		private void onSIMSecurityEventOccurred(int code, string message)
		{
			try
			{
				if(SIMSecurityEventOccurredDelegate != null)
				{
					foreach(StateChangedDelegate eventDelegate in SIMSecurityEventOccurredDelegate.GetInvocationList())
						eventDelegate(curNetwork.TypeOfNetwork, code, message);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
		}

		private void onSMSArrived(SMSInfo[] messages)
		{
			try
			{
				if(SMSArrivedDelegate != null)
				{
					foreach(SMSArrivedDelegate asynDelegate in SMSArrivedDelegate.GetInvocationList())
						asynDelegate.BeginInvoke(curNetwork.TypeOfNetwork, messages, null, null);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
		}

		/// <summary>
		/// Connect raises 10207 with "Authenticating." before dialing and 10202 with "Connected."
		/// after; Disconnect raises 10204. Only 10202 sets connected and captures the IP address,
		/// and every other code clears both.
		/// </summary>
		private void onConnectionStateChanged(int code, string message)
		{
            try
            {
                switch (code)
                {
                    case 10202:
                        connected = true;

                        if (rasCon != null)
                            rasCon.GetConnectionInfo(ref curConInfo.IPAddress);

                        break;

                    default:
                        connected = false;
                        curConInfo.IPAddress = "";
                        break;
                }

                // The profile name and profile are kept during authentication and while connected,
                // and are cleared for every other code.
                switch (code)
                {
                    case 10202:
                    case 10207:
                        break;

                    default:
                        this.profileName = "";
                        this.zmProfile = null;
                        break;
                }


                // Handlers run synchronously after connected and the IP address are updated, so
                // they observe the new values.
                if (ConnectionStateChangedDelegate != null)
                {
                    foreach (StateChangedDelegate eventDelegate in ConnectionStateChangedDelegate.GetInvocationList())
                        eventDelegate(curNetwork.TypeOfNetwork, code, message);
                }
            }
            catch (Exception fault)
            {
                bugHandler.Log(fault, Errors.AssemblyName);
            }
		}

		#endregion

		#region AT Commands

		/// <summary>
		/// Writes the network and GPRS registration settings and then the GPRS attach. Each step
		/// has its own catch so a failure still lets the next one run, and the pauses give the
		/// modem time between commands.
		/// </summary>
		private void initializeForNetwork()
		{
			try
			{
				// A blocking Enter rather than a timed TryEnter; OpenDevice calls this before the
				// polling thread starts, so no poller holds the lock.
				Monitor.Enter(modem);

				try
				{
					modem.NetworkRegStatus(ATCommandType.WRITE, true);				
					Thread.Sleep(500);
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}

				try
				{
					modem.GPRSRegStatus(ATCommandType.WRITE, true);				
					Thread.Sleep(2000);
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}

				try
				{
					modem.AttachGPRS(ATCommandType.WRITE, true);
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Exit(modem);
			}
		}

		/// <summary>
		/// Reads registration status under a timed lock. A lock timeout, an exception or a result
		/// that is not a Gen3Network all yield STATE_UNAVAILABLE, which the poller treats the same
		/// as a real loss of registration.
		/// </summary>
		private NetworkStateType getNetRegState()
		{
			object netRegState = null;
			NetworkStateType enNetRegState = NetworkStateType.STATE_UNAVAILABLE;
			bool lockTaken = false;

			try
			{
				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						netRegState = modem.NetworkRegStatus(ATCommandType.READ, true);
					}
					else
						bugHandler.Log(LogInfoLevel.INFO, "Unable to acquire Control of modem.", Errors.AssemblyName);
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}

				if(netRegState != null && netRegState is Gen3Network)
					enNetRegState = ((Gen3Network) netRegState).State;

			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}

			return enNetRegState;	
		}

		/// <summary>
		/// Same scheme as getNetRegState for GPRS registration, except that a lock timeout is not
		/// logged.
		/// </summary>
		private NetworkStateType getGPRSRegState()
		{
			object gprsRegState= null;
			NetworkStateType enNetRegState = NetworkStateType.STATE_UNAVAILABLE;
			bool lockTaken = false;

			try
			{

				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						gprsRegState = modem.GPRSRegStatus(ATCommandType.READ, true);
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}

				if(gprsRegState != null && gprsRegState is Gen3Network)
					enNetRegState = ((Gen3Network) gprsRegState).State;

			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			
			return enNetRegState;	
		}

		/// <summary>
		/// Returns "" when the lock times out, the command fails or the result is not a
		/// Gen3Network; the poller stores whatever comes back as the network name.
		/// </summary>
		private string getNetworkProvider()
		{
			object networkOperator= null;
			string providername = "";	
			bool lockTaken = false;
			
			try
			{

				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						networkOperator = modem.NetworkOperator(ATCommandType.READ, "");
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}

				if(networkOperator != null && networkOperator is Gen3Network)
					providername = ((Gen25Network) networkOperator).Name;			
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			
			return providername;	
		}

		/// <summary>
		/// Yields ZERO when the lock cannot be taken or the read fails.
		/// </summary>
		private SignalStrengthType getRssi()
		{
			SignalStrengthType rssi = SignalStrengthType.ZERO;
			bool lockTaken = false;
			
			try
			{
				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						rssi = modem.Rssi;
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			
			return rssi;	
		}

		/// <summary>
		/// Failures are rethrown so Connect aborts and reports them. A lock timeout, however,
		/// returns silently and Connect dials without writing the context.
		/// </summary>
		private void setPDPContext(string apn, bool dataCompression, bool headerCompression)
		{
			bool lockTaken = false;

			try
			{
				if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
				{
					lockTaken = true;
					modem.PDPContext(ATCommandType.WRITE, apn, dataCompression, headerCompression);
				}
			}
			catch(Exception)
			{
				throw;
			}
			finally
			{
				if(lockTaken)
					Monitor.Exit(modem);
			}

		}

		#endregion

		#region Open Device

		/// <summary>
		/// Opens and configures the modem once, marking the work as critical so the poller stays
		/// idle. isReady is set in the finally block only after the thread has started, and an
		/// exception anywhere leaves isReady false.
		/// </summary>
		public override bool OpenDevice()
		{
			bool success = false;
			bool ready = false;

			try
			{
				#region PreCheck

				// A repeated call returns the current ready state without reopening anything.
				if(openCalled)
				{
					bugHandler.Log(LogInfoLevel.INFO, "Device already opened.", Errors.AssemblyName);
					success = ready = isReady;
					return success;
				}

				Monitor.Enter(this);

				try
				{
					isCriticalActRunning = true;
					openCalled = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				#endregion

				if(isReady == false)
				{
					object pinState = null;

					modem = new ATBasedModem();
					// The "\\.\" prefix addresses the port in the Win32 device namespace, which is
					// needed for COM ports numbered above 9.
					modem.Open(@"\\.\" + ((PCCardModem) device).Port);

					//Power must be valid at this point
					enabled = modem.Power;
					// A powered-off radio is switched on and given 1 s to settle; enabled records
					// the resulting power state.
					if(enabled == false)
					{
						modem.Power = enabled = true;
						Thread.Sleep(1000);
					}

					// An empty IMSI is treated as no usable SIM: every flag, Ready included, is
					// cleared. Otherwise Ready is set and then possibly replaced by the modem's
					// PIN status.
					string imsi = modem.IMSI;
					if(imsi == "")
					{
						simState.setStatus(SIMStateType.NotFound, false);
						simState.setStatus(SIMStateType.Locked, false);
						simState.setStatus(SIMStateType.PINRequired, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.Ready, false);
					}
					else
					{
						//Fill simstate with true values.
						simState.setStatus(SIMStateType.NotFound, false);
						simState.setStatus(SIMStateType.Locked, false);
						simState.setStatus(SIMStateType.PINRequired, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.Ready, true);

						//Check if pin is Configured
						pinState = modem.Pin(ATCommandType.READ, null, null);
						if(pinState != null && pinState is SIMStateTypes)
						{
						    simState = (SIMStateTypes) pinState;
							// A PIN or PUK demand is reported synchronously before configuration
							// continues.
							if(simState.getStatus(SIMStateType.PINRequired) || simState.getStatus(SIMStateType.PUKRequired))
								onSIMSecurityEventOccurred(50204, "SIM locked, credentials required.");
						}
					}

					onDeviceInitialized(10006, "Configuring device...");

					try
					{
						// Extended error reporting is optional; a failure is logged and opening
						// continues.
						modem.ExtendedError = true;
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}


					// Selects the SIM ("SM") phonebook storage.
					modem.SetPreferredPhonebook("SM");

					// Registration runs when neither PINRequired nor Locked is set, or when both
					// are. The credential methods of this class set both after a successful PIN
					// entry or lock enable, while PINRequired alone follows a rejected code and
					// skips registration.
					if((simState.getStatus(SIMStateType.PINRequired) == false && simState.getStatus(SIMStateType.Locked) == false) || (simState.getStatus(SIMStateType.PINRequired) == true && simState.getStatus(SIMStateType.Locked) == true))
					{
						onDeviceInitialized(10007, "Searching for network...");
						//Only register if pin is configured or not required.
						initializeForNetwork();
					}


					if(strModelId == null || strModelId == String.Empty)
						strModelId = modem.ModelID;

					device.Driver = strModelId;

					bugHandler.Log(LogInfoLevel.INFO, "Beginning thread...", Errors.AssemblyName);

					startThread();
					thrdOptionEdge.Start(); //IMPORTANT: Thread must always remain at the end of open events.

					ready = success = true;
				}
				else
					ready = success = true;
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				// isReady takes the outcome of this call and the critical flag is released even
				// after an exception.
				Monitor.Enter(this);

				try
				{
					isCriticalActRunning = false;
					isReady = ready;
				}
				finally
				{
					Monitor.Exit(this);
				}
				
				
				if(isReady == true)
				{
					bugHandler.Log(LogInfoLevel.INFO, "Option-Edge device successfully opened.", Errors.AssemblyName);
					onDeviceInitialized(10004, "Device successfully opened.");
				}
			}

			return success;
		}
		#endregion

		#region Close Device

		/// <summary>
		/// Announces the loss of network first, disconnects any dial-up, stops the polling thread,
		/// then releases RAS and the modem. openCalled is cleared at the end whether or not the
		/// release succeeded.
		/// </summary>
		public override bool CloseDevice()
		{
			bool success = false;

			try
			{
				onNetworkStateChanged(10603, "Device Removed", NetworkStateType.STATE_UNAVAILABLE);

				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				// Thread shutdown is attempted even if Disconnect throws, because that failure is
				// caught here and closing continues.
				try
				{
					if(connected)
						Disconnect();
					
					//Signal termination to thread process if alive
					if((thrdOptionEdge.ThreadState & System.Threading.ThreadState.Running) == 0)
						stopThread();
					
					//Make sure thread is not suspended or running, to ensure smooth operations
					if((thrdOptionEdge.ThreadState & ThreadState.Unstarted) != ThreadState.Unstarted)
					{
						// Setting the event makes the outer loop's wait return true. The inner
						// loop can be inside sleeps totalling about 3.5 s plus modem time, which
						// the 5 s join allows for before aborting.
						shutdownDevice.Set();
						if(!thrdOptionEdge.Join(5000))
						{
							bugHandler.Log(LogInfoLevel.INFO, "Aborting thread", Errors.AssemblyName);
							thrdOptionEdge.Abort();
							thrdOptionEdge.Join(5000);
						}
						else
							bugHandler.Log(LogInfoLevel.INFO, "Thread terminated normally", Errors.AssemblyName);
					}

					bugHandler.Log(LogInfoLevel.INFO, "Closing OptionEdge device successfully.", Errors.AssemblyName);
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
			
				//Close Event
				if(shutdownDevice != null)
					shutdownDevice.Close();

				//Close Connection
				rasCon.TrafficOccurred -= new TrafficOccurredDelegate(onRASTrafficOccurred);
				// Removing a newly constructed delegate works because delegate equality compares
				// target and method.
				rasCon.Dispose();						

				// After this the modem object is closed and disposed; OpenDevice creates a new one
				// only when isReady is false.
				modem.Close();
				modem.Dispose();

				success = true;
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);

				try
				{
					isCriticalActRunning = false;
					openCalled = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}

			return success;
		}

		#endregion

		#region Pause Device

		public override bool PauseProcess()
		{
			bool success = false;
			
			try
			{
				success = true;
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			
			return success;
		}

		#endregion

		#region Resume Device

        public override bool ResumeProcess()
        {
            return false;
        }

		#endregion

		#region RefreshDeviceData
		/// <summary>
		/// Copies modem identity data into the device record. It runs only when ready and no
		/// critical operation is active, and fills each cached string only while it is still empty.
		/// </summary>
		public override void  RefreshDeviceData()
		{
			bool lockTaken = false;
						
			try
			{
				if(isCriticalActRunning == false && isReady == true)
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
					}
					finally
					{
						Monitor.Exit(this);
					}

					if(device != null)
					{
						//Fill data into device info using online methods
						try
						{
							// On a lock timeout nothing is read, but the device fields below are
							// still assigned from whatever earlier calls cached.
							if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
							{
								lockTaken = true;

								//Update some information
								if(strManufacturer == null || strManufacturer == String.Empty)
									strManufacturer = modem.ManufacturerID;
								if(strModelId == null || strModelId == String.Empty)
									strModelId = modem.ModelID;
								if(strRevId == null || strRevId == String.Empty)
									strRevId = modem.RevisionNumber;
								if(strSerialNo == null || strSerialNo == String.Empty)
									strSerialNo = modem.SerialNumber;

								// Names are filled only when blank, so values set elsewhere are
								// preserved.
								if(device.Name.Trim().Length == 0)
									device.Name = "GPRS+WLAN Modem";
								if(device.DescriptiveName.Trim().Length == 0)
									device.DescriptiveName = "GPRS+WLAN Modem";
								if(((PCCardModem) device).IMEINo.Trim().Length == 0)
									((PCCardModem) device).IMEINo = modem.IMSI;

							}
						}
						catch(Exception Fault)
						{
							bugHandler.Log(Fault, Errors.AssemblyName);
						}
						finally
						{
							if(lockTaken)
								Monitor.Exit(modem);
						}

						//Update Modem Specific Data
						device.Driver = strModelId;
						((PCCardModem) device).Manufacturer = strManufacturer;
						((PCCardModem) device).Firmware = strRevId;
					}
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);

				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
		}
		#endregion

		#region Connect Internet
		/// <summary>
		/// Reflects the IP address captured on connect or first traffic, and cleared on any other
		/// connection state.
		/// </summary>
		public CurrentConnectionInfo ConnectInfo
		{
			get
			{
				return curConInfo;
			}
		}

		/// <summary>
		/// Hangs up the dial-up connection and reopens the serial port the connection had taken
		/// over, then raises "Disconnected." so connected is cleared and the poller resumes.
		/// </summary>
		public bool Disconnect()
		{
			bool success = false;
			
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				rasCon.Disconnect(true);
				success = true;
				profileName = "";
				bugHandler.Log(LogInfoLevel.INFO, "OptionEdge device successfully disconnected.", Errors.AssemblyName);

				//Open port again for usb 
				modem.Open(@"\\.\" + ((PCCardModem) device).Port);
				bugHandler.Log(LogInfoLevel.INFO, "Reopen port because OptionEdge card is single port card after disconnect.", Errors.AssemblyName);

				// Code 10204 clears connected, the IP address and the profile before handlers run.
				onConnectionStateChanged(10204, "Disconnected.");
			}
			catch(Exception Fault)
			{
                // On failure no state-change event is raised, so connected keeps its previous
                // value and the caller receives a ConnectionException.
                throw new ConnectionException(10205, "Cannot disconnect.", Fault);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
			
			return success;
		}

		/// <summary>
		/// Identical to Disconnect, including the ConnectionException on failure.
		/// </summary>
		public bool AbortConnection()
		{
			return Disconnect();
		}

		/// <summary>
		/// Writes the PDP context from the profile, closes the serial port so RAS can dial over it,
		/// and blocks in a synchronous dial. Any failure, including an incompatible profile,
		/// reopens the port and is rethrown as a ConnectionException.
		/// </summary>
		public bool Connect(Profile profile)
		{
			bool success = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				// Thrown inside the try, so the catch below turns this into a ConnectionException
				// as well.
				if(!(profile is Gen25NetworkProfile))
                    throw new ZMException(10206, "Incompatible profile.");

				zmProfile = profile;
				Gen25NetworkProfile ntwProfile = (Gen25NetworkProfile) profile;

				// The context must be written while the port is still open; it is closed right
				// after.
				setPDPContext(ntwProfile.NetworkInformation.APN,ntwProfile.NetworkInformation.DataCompression, ntwProfile.NetworkInformation.HeaderCompression);
				profileName = ntwProfile.Name;

				//Close Port before connect
				modem.Close();
				// Raised before dialing; this code keeps the profile but leaves connected false.
				onConnectionStateChanged(10207, "Authenticating.");
				rasCon.ConnectSync(device.Name, ntwProfile.DialupInformation, ntwProfile.UserCredentials);
				success = true;
				onConnectionStateChanged(10202, "Connected.");
			}
			catch(Exception Fault)
			{
				modem.Open(@"\\.\" + ((PCCardModem) device).Port);
                throw new ConnectionException(10203, "Cannot connect.", Fault);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}

			return success;
		}
		#endregion

		#region Scan for networks

		/// <summary>
		/// Queries the available operators and parses them into Gen3Network objects. It returns
		/// null when the lock times out or the response cannot be parsed.
		/// </summary>
		public Network[] ScanForNetworks()
		{
			Network[] networks = null;
			bool lockTaken = false;
			
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				
				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;

						// An operator scan can take a long time, hence the 60 s timeout instead of
						// the usual short one.
						string field = modem.Write("AT+COPS=?", 60000);
						
						// The response may carry echo or other text before the list, so everything
						// before the prefix is dropped along with the prefix itself.
						if(field.IndexOf("+COPS: ") >= 0)
						{
							if(field.StartsWith("+COPS: ") == false)
								field = field.Substring(field.IndexOf("+COPS: "));

							field = field.Replace("+COPS: ", "");
						}
						else if(field.IndexOf("COPS: ") >= 0)
						{
							if(field.StartsWith("COPS: ") == false)
								field = field.Substring(field.IndexOf("COPS: "));

							field = field.Replace("COPS: ", "");
						}

						// Text after ",," lists supported modes and formats and is discarded; the
						// rest splits on "),". Example:
						// (2,"OpA","A","00101"),(3,"OpB","B","00102"),,(0-4),(0-2) gives two
						// segments, (2,"OpA","A","00101" and (3,"OpB","B","00102").
						string[] networkResults = Regex.Split(field.Split(new string[] { ",," }, StringSplitOptions.None)[0], "\\),");

						if(networkResults.Length > 0)
						{
							// Slots for blank segments stay null at the end, because count
							// advances only for parsed entries.
							networks = new Gen3Network[networkResults.Length];

							//Start parsing devices into list
							int count = 0;
							for(int i=0;i<networkResults.Length;i++)
							{
								if(networkResults[i] != null && networkResults[i].Trim() != String.Empty)
								{
									string[] results = Regex.Split(networkResults[i].Replace("+COPS: ", ""), ",");

									//Process resultant string
									if(results.Length > 0)
									{
										networks[count] = new Gen3Network();

										//Set state
										string status = results[0].Replace("(", "");
										// Status 1 and 2 both map to REGISTERED; 3 maps to
										// FORBIDDEN. An unlisted value leaves the state as the new
										// object's default.
										if(status == "0")
											networks[count].State = NetworkStateType.STATE_UNKNOWN;
										else if(status == "1")
											networks[count].State = NetworkStateType.STATE_REGISTERED;
										else if(status == "2")
											networks[count].State = NetworkStateType.STATE_REGISTERED;
										else if(status == "3")
											networks[count].State = NetworkStateType.STATE_FORBIDDEN;

										if(results.Length > 1)
										{
											//Network provider name
											((Gen25Network) networks[count]).Name = Regex.Replace(results[1], "\"", "");
											bugHandler.Log(LogInfoLevel.INFO, "Current network name: " + ((Gen25Network) networks[count]).Name, Errors.AssemblyName);
											
											//Is in numeric format
											if(results.Length > 3)
											{
												// Quotes are stripped and the first three digits
												// become MCC and the next two MNC. For "00101" that
												// gives MCC "001" and MNC "01"; in the last segment
												// a trailing ")" sits after the digits and is not
												// reached by these substrings.
												field = Regex.Replace(results[3], "\"", "");
												((Gen25Network) networks[count]).MCC = field.Substring(0, 3);
												((Gen25Network) networks[count]).MNC = field.Substring(3, 2);
											}
										}

										count++;
									}
								}
							}
						}
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}


			return networks;
		}

		#endregion

		#region Connect to Selected Network

		/// <summary>
		/// Returns the live object that the poller and SelectNetwork update in place.
		/// </summary>
		public Network Selected
		{
			get
			{
				return curNetwork;
			}
		}

		public NetworkSelectionMode ModeOfSelection
		{
			get
			{
				return curNetSelMode;
			}
			set
			{
			}
		}

		/// <summary>
		/// Only Gen25Network arguments are acted on; anything else returns false with no modem
		/// command.
		/// </summary>
		public bool SelectNetwork(Network newNetwork)
		{
			bool success = false;
			bool lockTaken = false;
			
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				if(newNetwork is Gen25Network)
				{
					try
					{
						if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
						{
							lockTaken = true;
							object obj = modem.NetworkOperator(ATCommandType.WRITE, ((Gen25Network) newNetwork).Name);
							// A null reply raises NetworkSelectionException, but the catch below
							// logs it, so the caller only sees false.
							if(obj != null)
							{
								// Any reply without "ERROR" counts as success. The mode becomes
								// Manual and curNetwork is overwritten with the chosen operator.
								if(obj.ToString().IndexOf("ERROR") == -1)
								{
									success = true;
									curNetSelMode = NetworkSelectionMode.Manual;

									((Gen25Network) curNetwork).MNC = ((Gen25Network) newNetwork).MNC;
									((Gen25Network) curNetwork).MCC = ((Gen25Network) newNetwork).MCC;
									((Gen25Network) curNetwork).Name = ((Gen25Network) newNetwork).Name;
									// SignalStrength is set to FIFTY here; the poller overwrites
									// it only when its own reading differs from the last value it
									// saw.
									curNetwork.State = NetworkStateType.STATE_REGISTERED;
									((Gen25Network) curNetwork).SignalStrength = SignalStrengthType.FIFTY;
									onNetworkStateChanged(10602, "Network available.", curNetwork.State);
								}
							}
							else
								throw new NetworkSelectionException(10403, "Unable to select network.");
						}
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}
					finally
					{
						if(lockTaken)
							Monitor.Exit(modem);
					}
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}

			return success;
		}

		#endregion

		#region Statistics Monitor

		public NetworkStateType ActiveState
		{
			get
			{
				return curNetwork.State;
			}
			set
			{
				throw new ZMException(10601, "Not implemented.");
			}
		}

		#endregion

		#region Radio
		/// <summary>
		/// Setting the value powers the radio and blocks for about 2.5 s when switching off, or
		/// about 9 s when switching on, besides lock waits. enabled changes only if the modem lock
		/// was obtained.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				bool lockTaken = false;
				
				try
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
					}
					finally
					{
						Monitor.Exit(this);
					}

					
					try
					{
						if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
						{
							lockTaken = true;
							modem.Power = value;
							enabled = value;
						}
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}
					finally
					{
						if(lockTaken)
							Monitor.Exit(modem);
					}

					// The state change and events below are raised whether or not the power write
					// went through.
					if(value == false)
					{
						Thread.Sleep(2000);
						curNetwork.State = NetworkStateType.STATE_UNAVAILABLE;
						onSignalStrengthChanged(SignalStrengthType.ZERO);
						Thread.Sleep(500);
						onNetworkStateChanged(10603, "Network unavailable due to power off.", curNetwork.State);
					}
					else if(value == true)
					{
						try
						{
							Thread.Sleep(2000);

							//Turn on network
							if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
							{
								lockTaken = true;
								// Requests automatic operator selection (mode 0, long name format)
								// after power-up, then waits 7 s for the modem to search.
								modem.Write("AT+COPS=0,0", 4000);
							}					

							Thread.Sleep(7000);
						}
						catch(Exception Fault)
						{
							bugHandler.Log(Fault, Errors.AssemblyName);
						}
						finally
						{
							if(lockTaken)
								Monitor.Exit(modem);
						}
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = false;
					}
					finally
					{
						Monitor.Exit(this);
					}
				}
			}
		}

		#endregion

		#region SIM
		
		/// <summary>
		/// Returns the same status object the class mutates, so a caller holding it sees later flag
		/// changes.
		/// </summary>
		public SIMStateTypes SIMStatus
		{
			get
			{
				return simState;
			}
			set
			{
				simState = value;
			}
		}

		/// <summary>
		/// Sets or clears the SIM PIN lock. On success the flags follow the request; on failure
		/// every flag but Ready is cleared.
		/// </summary>
		public bool  EnableCredentials(bool enabled, string pinValue)
		{
			bool success, lockTaken;
			success = lockTaken = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				
				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						modem.SetSIMLock(pinValue, enabled);
						success = true;
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}

				// Ready is never changed here; only Locked, PINRequired, PUKRequired and NotFound
				// are touched.
				if(success)
				{
					if(enabled)
					{
						simState.setStatus(SIMStateType.Locked, true);
						simState.setStatus(SIMStateType.PINRequired, true);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.NotFound, false);
					}
					else
					{
						simState.setStatus(SIMStateType.Locked, false);
						simState.setStatus(SIMStateType.PINRequired, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.NotFound, false);
					}
				}
				else
				{
					simState.setStatus(SIMStateType.Locked, false);
					simState.setStatus(SIMStateType.PINRequired, false);
					simState.setStatus(SIMStateType.PUKRequired, false);
					simState.setStatus(SIMStateType.NotFound, false);
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}

			return success;
		}

		/// <summary>
		/// Sends a PUK with the new PIN when PUKRequired is set, or only the PIN when PINRequired
		/// is set; with neither flag set nothing is sent and false is returned.
		/// </summary>
		public bool  EnterCredentials(string currentPINPUK, string newPIN)
		{
			bool success, lockTaken;
			success = lockTaken = false;
			bool isPUK = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}


				object returnObject = null;
				if(simState.getStatus(SIMStateType.PUKRequired))
				{
					try
					{
						if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
						{
							lockTaken = true;
							returnObject = modem.Pin(ATCommandType.WRITE, currentPINPUK, newPIN);
							isPUK = true;
						}
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}
					finally
					{
						if(lockTaken)
							Monitor.Exit(modem);
					}
				}
				else if(simState.getStatus(SIMStateType.PINRequired))
				{
					try
					{
						if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
						{
							lockTaken = true;
							returnObject = modem.Pin(ATCommandType.WRITE, currentPINPUK, null);
							isPUK = false;
						}
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}
					finally
					{
						if(lockTaken)
							Monitor.Exit(modem);
					}
				}

				// A null reply, from a lock timeout or an exception, leaves the flags untouched.
				// Otherwise any reply containing "OK" counts as accepted.
				if(returnObject != null)
				{
					if(returnObject.ToString().IndexOf("OK") >= 0)
					{
						success= true;
						// An accepted PIN sets PINRequired and Locked and clears PUKRequired and
						// NotFound; an accepted PUK sets all four.
						if(!isPUK)
						{
							simState.setStatus(SIMStateType.PINRequired, true);
							simState.setStatus(SIMStateType.Locked, true);
							simState.setStatus(SIMStateType.PUKRequired, false);
							simState.setStatus(SIMStateType.NotFound, false);
						}
						else
						{
							simState.setStatus(SIMStateType.PINRequired, true);
							simState.setStatus(SIMStateType.Locked, true);
							simState.setStatus(SIMStateType.PUKRequired, true);
							simState.setStatus(SIMStateType.NotFound, true);
						}
					}
					else
					{
						// A rejected code leaves PINRequired set and clears Locked, which makes
						// OpenDevice's registration check skip registration.
						simState.setStatus(SIMStateType.PINRequired, true);
						simState.setStatus(SIMStateType.Locked, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.NotFound, false);
						//Invalid Code Error Returned
					}
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
			
			return success;
		}

		/// <summary>
		/// success means only that the lock was taken and the modem call did not throw.
		/// </summary>
		public bool  ChangeCredentials(string currentPIN, string newPIN)
		{
			bool success, lockTaken;
			success = lockTaken = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				
				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						modem.ChangePIN(currentPIN, newPIN);
						success = true;	
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}

			return success;
		}
		
		#endregion

		#region Switch networks
		public bool SwitchNetwork(NetworkType newNetworkType)
		{
			throw new ZMException(10801, "Not implemented.");
		}

		public NetworkType ActiveType
		{
			get
			{
				return NetworkType.WAN; //It is a wan card.
			}
		}

		#endregion

		#region SMS

		public bool DeleteSMS(int index)
		{
			throw new ZMException(50401, "Delete SMS not implemented.");
		}

		/// <summary>
		/// The getter configures SMS on first use; if that fails, the returned settings carry an
		/// empty service-centre number.
		/// </summary>
		public SMSSettings Settings
		{
			get
			{
				//Get from device if not already gotten
				if(smsConfigured == false)
					ConfigureSMS();					
				
				return smsConfig;
			}
			// The number is written to the modem first; the new settings are stored only if the
			// lock was obtained and the write did not throw.
			set
			{
				SMSSettings newSettings = value;
				bool lockTaken = false;

				try
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
					}
					finally
					{
						Monitor.Exit(this);
					}

					
					try
					{
						if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
						{
							lockTaken = true;
							modem.ServiceCentreNo = newSettings.ServiceCentreNo;
							smsConfig = newSettings;
						}
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}
					finally
					{
						if(lockTaken)
							Monitor.Exit(modem);
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = false;
					}
					finally
					{
						Monitor.Exit(this);
					}
				}
			}
		}

		public bool DeleteAllSMS(int index, SMSFlag flagValue)
		{
			throw new ZMException(50401, "Delete all SMS not implemented.");
		}

		/// <summary>
		/// Reads the service-centre number and sets PDU mode and SIM storage, once. When
		/// smsConfigured is already true nothing is sent and false is returned, so callers test
		/// smsConfigured rather than the return value.
		/// </summary>
		public bool ConfigureSMS()
		{
			bool success, lockTaken;
			lockTaken = success = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				if(smsConfigured == false)
				{
					//Configure incoming flags, pdu, memory store
					try
					{
						// Untimed TryEnter returns immediately when the modem is busy; the "ERROR"
						// marker then forces the failure branch so a later call retries.
						if(Monitor.TryEnter(modem))
						{
							lockTaken = true;
							smsConfig.ServiceCentreNo = modem.ServiceCentreNo;
							modem.IsPDU = true;
							modem.SetPreferredStore("SM");
						}
						else
							smsConfig.ServiceCentreNo = "ERROR";
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}
					finally
					{
						if(lockTaken)
							Monitor.Exit(modem);
					}

					// A number containing "ERROR" or "CSCA" counts as a failure: it is blanked and
					// smsConfigured stays false.
					if(smsConfig.ServiceCentreNo.IndexOf("ERROR") >= 0 || smsConfig.ServiceCentreNo.IndexOf("CSCA") >= 0)
					{
						smsConfig.ServiceCentreNo = "";
						smsConfigured = success = false;
					}
					else
						smsConfigured = success = true;
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}

			return success;
		}
		
		public SMSInfo ReadSMS(int index)
		{ 
			throw new ZMException(50401, "Delete all SMS not implemented.");

		}			

		public int SendSMS(SMSInfo newMessage)
		{ 
			throw new ZMException(50401, "Delete all SMS not implemented.");
		}

		/// <summary>
		/// Refused while connected, because the port is closed; the SMSException is caught and
		/// logged, and 0 is returned. Otherwise it configures SMS if needed and returns the modem's
		/// result, or 0 when unconfigured or the lock times out.
		/// </summary>
		public int SendSMS(string newSMS)
		{ 
			int returnValue = 0;
			bool lockTaken = false;

			try
			{
				if(connected == false)
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
					}
					finally
					{
						Monitor.Exit(this);
					}

					if(smsConfigured == false)
						ConfigureSMS();

					try
					{
						if(smsConfigured && Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
						{
							lockTaken = true;
							returnValue = modem.SendMessage(newSMS);
						}
						else
							returnValue = 0;
					}
					catch(Exception Fault)
					{
						bugHandler.Log(Fault, Errors.AssemblyName);
					}
					finally
					{
						if(lockTaken)
							Monitor.Exit(modem);
					}
				}
				else
					throw new SMSException(50404, "Connected, skipping sending of sms.");
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}


			return returnValue;
		}
		
		/// <summary>
		/// Skipped while connected and returns null on lock timeout. flagValue is not passed on,
		/// and isCriticalActRunning is not set, so the poller can call this without pausing its own
		/// checks.
		/// </summary>
		public SMSInfo[] ReadAllSMS(SMSFlag flagValue)
		{
			SMSInfo[] messages = null;
			bool lockTaken = false;

			try
			{
				if(connected == false)
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						messages = modem.ReadAllSMS(true, true, true);
					}
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				if(lockTaken)
					Monitor.Exit(modem);
			}

			return messages;
		}	
		
		public bool SupportsPDU
		{
			get
			{
				return true; //Significant only for windows mobile, as in WM, we can select multiple formats
			}
		}

		public event SMSArrivedDelegate SMSArrived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.SMSArrivedDelegate += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.SMSArrivedDelegate -= value; }
		}
		
		#endregion

		#region Phonebook

		/// <summary>
		/// Returns the modem's own result for the storage switch, or false on lock timeout or
		/// error.
		/// </summary>
		public bool SetActiveMemory(string memory)
		{
			bool success, lockTaken;
			lockTaken = success = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}


				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						success = modem.SetPreferredPhonebook(memory);
					}
				}
				catch(Exception Fault)
				{
					bugHandler.Log(Fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}
			}
			catch(Exception Fault)
			{
				bugHandler.Log(Fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}


			return success;
		}

		/// <summary>
		/// The memory name passed to PhonebookMemory stays "". first and last come back from the
		/// modem, or stay 0 when the lock times out.
		/// </summary>
		public PhonebookMemory GetMemorySettings()
		{
			PhonebookMemory memSummary = null;
			string memory;
			int first, last;
			memory = "";
			first = last = 0;
			bool lockTaken = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						// phoneBook is always "" here, since this class never reassigns it.
						modem.GetPreferredPhonebook(phoneBook, ref first, ref last);
					}
				}
				catch(Exception fault)
				{
					bugHandler.Log(fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}

				memSummary = new PhonebookMemory(memory, first, last);
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}

			// The first summary produced, even one built from zeros after a lock timeout, is
			// cached and reused by GetEntries.
			if(pbookSummary == null)
				pbookSummary = memSummary;

			return memSummary;
		}

		/// <summary>
		/// success means only that the lock was taken and the write did not throw.
		/// </summary>
		public bool SaveEntry(PhonebookEntry newEntry)
		{
			bool success, lockTaken;
			success = lockTaken = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}

				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						modem.WriteEntry(newEntry);
						success = true;
					}
				}
				catch(Exception fault)
				{
					bugHandler.Log(fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}


			return success; 
		}
		
		public bool DeleteEntry(int index)
		{
			return true;
		}

		/// <summary>
		/// Reads entries up to the cached summary's TotalLocations, fetching the summary first if
		/// none is cached.
		/// </summary>
		public PhonebookCollection GetEntries()
		{
			PhonebookCollection entries = null;
			bool lockTaken = false;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{
					Monitor.Exit(this);
				}


				try
				{
					if(Monitor.TryEnter(modem, Errors.MONITOR_WAIT))
					{
						lockTaken = true;
						
						// GetMemorySettings locks the modem again; Monitor is re-entrant on the
						// same thread, so the nested TryEnter succeeds while this lock is held.
						if(pbookSummary == null)
							GetMemorySettings();

						if(pbookSummary != null)
							entries = modem.ReadEntries(pbookSummary.TotalLocations);
						else	
							bugHandler.Log(LogInfoLevel.INFO, "Unable to retieve phonebook memory settings.", Errors.AssemblyName);
					}
				}
				catch(Exception fault)
				{
					bugHandler.Log(fault, Errors.AssemblyName);
				}
				finally
				{
					if(lockTaken)
						Monitor.Exit(modem);
				}
			}
			catch(Exception fault)
			{
				bugHandler.Log(fault, Errors.AssemblyName);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}


			return entries;
		}

		#endregion
	}
}
