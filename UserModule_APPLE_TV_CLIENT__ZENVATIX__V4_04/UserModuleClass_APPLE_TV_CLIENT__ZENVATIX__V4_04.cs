/*
 * Connects control-system signals to one CLinkSPlus object held in G_ATV, with traffic in both
 * directions. LogosSplusInitialize builds each input, output and parameter under the index
 * constants declared below and attaches the input handlers. LogosSimplSharpInitialize constructs
 * G_ATV. FunctionMain dereferences G_ATV, so it needs that object to exist first; it assigns
 * twenty callback methods to G_ATV's update delegates, passes on the image-server base port, and
 * calls Initialise when AUTOINIT is 1. Input handlers pass presses and serial text to G_ATV, and
 * held buttons send 1, poll until the input drops, then send 0. Feedback comes back only through
 * the callbacks, and each one copies its value onto its matching output.
 */
using System;
using System.Linq;
using System.Threading;
using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes
using System.IO;                                    	// For File I/O
using Zenvatix.SimplSharp.CompanionLink;				// For CompanionLink library
using Crestron.Logos.SplusLibrary;
using Crestron.Logos.SplusObjects;

namespace UserModule_APPLE_TV_CLIENT__ZENVATIX__V4_04
{
    /// <summary>
    /// Every handler and callback works on this instance's own G_ATV and signal fields, so two
    /// instances of the module drive two independent CLinkSPlus objects.
    /// </summary>
    public class UserModuleClass_APPLE_TV_CLIENT__ZENVATIX__V4_04 : SplusObject
    {
        static CCriticalSection g_criticalSection = new CCriticalSection();
        
        
        
        
        /// <summary>
        /// Each digital input index is the key under which LogosSplusInitialize adds the matching
        /// DigitalInput to m_DigitalInputList. The nineteen values run from 0 to 18 without gaps,
        /// in the same order as the field declarations.
        /// </summary>
        const uint MANUALINITIALISE__DigitalInput__ = 0;
        const uint RESETCONNECTION__DigitalInput__ = 1;
        const uint ENABLEDEBUG__DigitalInput__ = 2;
        const uint NAVUP__DigitalInput__ = 3;
        const uint NAVDOWN__DigitalInput__ = 4;
        const uint NAVLEFT__DigitalInput__ = 5;
        const uint NAVRIGHT__DigitalInput__ = 6;
        const uint NAVSELECT__DigitalInput__ = 7;
        const uint NAVMENU__DigitalInput__ = 8;
        const uint NAVTV__DigitalInput__ = 9;
        const uint VOLUMEUP__DigitalInput__ = 10;
        const uint VOLUMEDOWN__DigitalInput__ = 11;
        const uint SCREENSAVER__DigitalInput__ = 12;
        const uint SLEEP__DigitalInput__ = 13;
        const uint WAKE__DigitalInput__ = 14;
        const uint PLAYPAUSE__DigitalInput__ = 15;
        const uint GETINPUTTEXT__DigitalInput__ = 16;
        const uint CLEARINPUTTEXT__DigitalInput__ = 17;
        const uint REFRESHAPPLIST__DigitalInput__ = 18;
        /// <summary>
        /// String inputs are numbered from 0 again because they go into m_StringInputList, a
        /// separate list from the digital inputs. So TEXTENTRY and MANUALINITIALISE can both use 0
        /// without clashing.
        /// </summary>
        const uint TEXTENTRY__DOLLAR____AnalogSerialInput__ = 0;
        const uint LAUNCHAPPBYNAME__DOLLAR____AnalogSerialInput__ = 1;
        /// <summary>
        /// Digital output keys 0 to 13 go into m_DigitalOutputList. That numbering is independent
        /// of the inputs, which is why CONFIGLOADED shares the value 0 with MANUALINITIALISE.
        /// </summary>
        const uint CONFIGLOADED__DigitalOutput__ = 0;
        const uint TRIALMODEACTIVE__DigitalOutput__ = 1;
        const uint LICENCEKEYOK__DigitalOutput__ = 2;
        const uint APPLETVFOUND__DigitalOutput__ = 3;
        const uint APPLETVCONNECTED__DigitalOutput__ = 4;
        const uint APPLETVVERIFIED__DigitalOutput__ = 5;
        const uint APPLETVSESSIONACTIVE__DigitalOutput__ = 6;
        const uint SCREENSAVERFB__DigitalOutput__ = 7;
        const uint ASLEEPFB__DigitalOutput__ = 8;
        const uint AWAKEFB__DigitalOutput__ = 9;
        const uint MEDIAPLAYINGFB__DigitalOutput__ = 10;
        const uint MEDIAPAUSEDFB__DigitalOutput__ = 11;
        const uint MEDIANOTPLAYINGFB__DigitalOutput__ = 12;
        const uint INPUTTEXTFOCUS__DigitalOutput__ = 13;
        /// <summary>
        /// Keys 0 to 4 hold the single string outputs in m_StringOutputList. They must stay below
        /// APPNAME's base, because the app-name block begins immediately after them.
        /// </summary>
        const uint CURRENTTEXT__DOLLAR____AnalogSerialOutput__ = 0;
        const uint NOWPLAYINGTITLE__DOLLAR____AnalogSerialOutput__ = 1;
        const uint NOWPLAYINGDURATION__DOLLAR____AnalogSerialOutput__ = 2;
        const uint NOWPLAYINGPOSITION__DOLLAR____AnalogSerialOutput__ = 3;
        const uint NOWPLAYINGIMAGEURL__DOLLAR____AnalogSerialOutput__ = 4;
        /// <summary>
        /// This is only the base of a 100-wide block of keys. LogosSplusInitialize adds
        /// APPNAME[i+1] under 5 + i, so APPNAME[1] is key 5 and APPNAME[100] is key 104. Any new
        /// string output therefore needs a key outside 5 to 104.
        /// </summary>
        const uint APPNAME__AnalogSerialOutput__ = 5;
        /// <summary>
        /// Parameter keys go into m_ParameterList, which is separate from the signal lists. Values
        /// 10 to 12 therefore do not collide with inputs or outputs that use the same numbers.
        /// </summary>
        const uint APPLETVNAME__Parameter__ = 10;
        const uint AUTOINIT__Parameter__ = 11;
        const uint IMAGESERVERBASEPORT__Parameter__ = 12;
        
        /// <summary>
        /// Declares no members. LogosSplusInitialize creates one instance, runs
        /// PopulateCustomAttributeList on it, and assigns it to NVRAM.
        /// </summary>
        [SplusStructAttribute(-1, true, false)]
        public class SplusNVRAM : SplusStructureBase
        {
        
            public SplusNVRAM( SplusObject __caller__ ) : base( __caller__ ) {}
            
            
            
        };
        /// <summary>
        /// Wraps CEvent so that each boolean result from the base class is returned as an int: 1
        /// for true and 0 for false. Wait passes its millisecond timeout straight through.
        /// </summary>
        public class __CEvent__ : CEvent
        {
            public __CEvent__() {}
            public void Close() { base.Close(); }
            public int Reset() { return base.Reset() ? 1 : 0; }
            public int Set() { return base.Set() ? 1 : 0; }
            public int Wait( int timeOutInMs ) { return base.Wait( timeOutInMs ) ? 1 : 0; }
        }
        /// <summary>
        /// Follows the same pattern for CMutex. WaitForMutex returns 1 when the base call returns
        /// true and 0 otherwise, and ReleaseMutex and Close simply delegate to the base.
        /// </summary>
        public class __CMutex__ : CMutex
        {
            public __CMutex__() {}
            public void Close() { base.Close(); }
            public void ReleaseMutex() { base.ReleaseMutex(); }
            public int WaitForMutex() { return base.WaitForMutex() ? 1 : 0; }
        }
        /// <summary>
        /// These stay null until LogosSplusInitialize creates them. The held-button handlers read
        /// their .Value on each pass of the polling loop to detect release.
        /// </summary>
        DigitalInput MANUALINITIALISE;
        DigitalInput RESETCONNECTION;
        DigitalInput ENABLEDEBUG;
        DigitalInput NAVUP;
        DigitalInput NAVDOWN;
        DigitalInput NAVLEFT;
        DigitalInput NAVRIGHT;
        DigitalInput NAVSELECT;
        DigitalInput NAVMENU;
        DigitalInput NAVTV;
        DigitalInput VOLUMEUP;
        DigitalInput VOLUMEDOWN;
        DigitalInput SCREENSAVER;
        DigitalInput SLEEP;
        DigitalInput WAKE;
        DigitalInput PLAYPAUSE;
        DigitalInput GETINPUTTEXT;
        DigitalInput CLEARINPUTTEXT;
        DigitalInput REFRESHAPPLIST;
        /// <summary>
        /// Created with length arguments of 128 and 100 respectively. On each change, the whole
        /// current value is forwarded to G_ATV.
        /// </summary>
        StringInput TEXTENTRY__DOLLAR__;
        StringInput LAUNCHAPPBYNAME__DOLLAR__;
        /// <summary>
        /// Written only by the ONUPDATE callbacks. No input handler sets them directly, so they
        /// reflect whatever G_ATV last reported.
        /// </summary>
        DigitalOutput CONFIGLOADED;
        DigitalOutput TRIALMODEACTIVE;
        DigitalOutput LICENCEKEYOK;
        DigitalOutput APPLETVFOUND;
        DigitalOutput APPLETVCONNECTED;
        DigitalOutput APPLETVVERIFIED;
        DigitalOutput APPLETVSESSIONACTIVE;
        DigitalOutput SCREENSAVERFB;
        DigitalOutput ASLEEPFB;
        DigitalOutput AWAKEFB;
        DigitalOutput MEDIAPLAYINGFB;
        DigitalOutput MEDIAPAUSEDFB;
        DigitalOutput MEDIANOTPLAYINGFB;
        DigitalOutput INPUTTEXTFOCUS;
        /// <summary>
        /// Updated by the string callbacks, which convert the library's SimplSharpString to a plain
        /// string before calling UpdateValue.
        /// </summary>
        StringOutput CURRENTTEXT__DOLLAR__;
        StringOutput NOWPLAYINGTITLE__DOLLAR__;
        StringOutput NOWPLAYINGDURATION__DOLLAR__;
        StringOutput NOWPLAYINGPOSITION__DOLLAR__;
        StringOutput NOWPLAYINGIMAGEURL__DOLLAR__;
        /// <summary>
        /// Holds 100 outputs indexed from 1 to 100, not from 0, filled by ONUPDATEAPPLIST. The
        /// library's zero-based app index n lands in APPNAME[n + 1].
        /// </summary>
        InOutArray<StringOutput> APPNAME;
        /// <summary>
        /// Read in FunctionMain and in MANUALINITIALISE_OnPush_0. APPLETVNAME is re-read on every
        /// initialise, so both paths pass the same name.
        /// </summary>
        StringParameter APPLETVNAME;
        UShortParameter AUTOINIT;
        UShortParameter IMAGESERVERBASEPORT;
        /// <summary>
        /// Null until LogosSimplSharpInitialize assigns it. Every handler, callback loop and
        /// FunctionMain dereferences it without a null check.
        /// </summary>
        Zenvatix.SimplSharp.CompanionLink.CLinkSPlus G_ATV;
        SplusNVRAM _SplusNVRAM = null;
        
        /// <summary>
        /// Runs on each rising edge of MANUALINITIALISE and calls G_ATV.Initialise with the
        /// configured name. If AUTOINIT already initialised the object in FunctionMain, a press
        /// calls Initialise a second time with the same name.
        /// </summary>
        object MANUALINITIALISE_OnPush_0 ( Object __EventInfo__ )
        
            { 
            // This cast sits outside the try. If the argument were not a SignalEventArgs, the
            // InvalidCastException would escape without reaching ObjectCatchHandler or
            // ObjectFinallyHandler.
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                // Obtains the execution context for this event thread. The ObjectFinallyHandler(e)
                // call in the finally block pairs with it, so it runs whether the G_ATV call
                // succeeds or throws.
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 122;
                // Reads the parameter at push time and converts it to a SimplSharpString, the form
                // the library method accepts.
                G_ATV.Initialise ( ( (CrestronString)APPLETVNAME ).ToSimplSharpString() ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Sends one ResetConnection per push. It has no hold loop and ignores how long the input
        /// stays high.
        /// </summary>
        object RESETCONNECTION_OnPush_1 ( Object __EventInfo__ ) 
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 127;
                G_ATV.ResetConnection ( ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Together with ENABLEDEBUG_OnRelease_3, this makes DebugIsOn follow the input level: 1
        /// while ENABLEDEBUG is high and 0 once it drops.
        /// </summary>
        object ENABLEDEBUG_OnPush_2 ( Object __EventInfo__ ) 
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 132;
                G_ATV.DebugIsOn = (ushort) ( 1 ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Runs on the falling edge of ENABLEDEBUG and writes 0. If the input never falls,
        /// DebugIsOn stays at 1.
        /// </summary>
        object ENABLEDEBUG_OnRelease_3 ( Object __EventInfo__ ) 
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 137;
                G_ATV.DebugIsOn = (ushort) ( 0 ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Sends the NAVUP state to G_ATV as a press-and-hold: Up(1) on the rising edge, then this
        /// thread waits while the input is high, then Up(0). A long hold yields exactly one Up(1)
        /// and one Up(0), not a repeat per loop pass.
        /// </summary>
        object NAVUP_OnPush_4 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 142;
                // The 1 marks the start of the press. If this call throws, control jumps to the
                // catch, the loop is skipped, and Up(0) is never sent.
                G_ATV.Up ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 143;
                // Polls the live input value. If NAVUP has already dropped by the time this runs,
                // the body is skipped and Up(0) follows at once, so even a very short tap produces
                // a 1 then 0 pair.
                while ( Functions.TestForTrue ( ( NAVUP  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 145;
                    // Delay(1) yields between checks, so the thread waits for the release instead
                    // of spinning.
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 143;
                    } 
                
                __context__.SourceCodeLine = 147;
                // Runs only after the loop sees NAVUP low, closing the press with 0.
                G_ATV.Up ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Works like NAVUP_OnPush_4, but drives G_ATV.Down: Down(1) on push, polling NAVDOWN until
        /// it drops, then Down(0).
        /// </summary>
        object NAVDOWN_OnPush_5 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 152;
                // Marks the start of the press. The matching Down(0) is sent only after NAVDOWN
                // reads false.
                G_ATV.Down ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 153;
                while ( Functions.TestForTrue ( ( NAVDOWN  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 155;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 153;
                    } 
                
                __context__.SourceCodeLine = 157;
                G_ATV.Down ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Left with the same hold sequence: Left(1), wait while NAVLEFT is high, then
        /// Left(0).
        /// </summary>
        object NAVLEFT_OnPush_6 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 162;
                G_ATV.Left ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 163;
                // Checks NAVLEFT once per Delay(1). The release is seen at the next check after
                // the input drops.
                while ( Functions.TestForTrue ( ( NAVLEFT  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 165;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 163;
                    } 
                
                __context__.SourceCodeLine = 167;
                G_ATV.Left ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Right with the hold sequence: Right(1) on push, polling NAVRIGHT, then
        /// Right(0) after release.
        /// </summary>
        object NAVRIGHT_OnPush_7 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 172;
                G_ATV.Right ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 173;
                while ( Functions.TestForTrue ( ( NAVRIGHT  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 175;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 173;
                    } 
                
                __context__.SourceCodeLine = 177;
                // Reached only after NAVRIGHT reads low, or straight away if it was already low
                // when the loop first tested it.
                G_ATV.Right ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Select with the hold sequence. How long NAVSELECT stays high is the gap
        /// between Select(1) and Select(0).
        /// </summary>
        object NAVSELECT_OnPush_8 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 182;
                G_ATV.Select ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 183;
                // Keeps this handler thread alive for as long as NAVSELECT is held. The input was
                // registered with true as the wrapper's second argument, like the other held
                // buttons.
                while ( Functions.TestForTrue ( ( NAVSELECT  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 185;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 183;
                    } 
                
                __context__.SourceCodeLine = 187;
                G_ATV.Select ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Menu with the hold sequence: Menu(1), poll NAVMENU, then Menu(0).
        /// </summary>
        object NAVMENU_OnPush_9 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 192;
                G_ATV.Menu ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 193;
                while ( Functions.TestForTrue ( ( NAVMENU  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 195;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 193;
                    } 
                
                __context__.SourceCodeLine = 197;
                // Closes the Menu press. Exceptions from either Menu call go to
                // ObjectCatchHandler, and the finally block still runs.
                G_ATV.Menu ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Tv with the hold sequence: Tv(1) on push, wait while NAVTV is high, then
        /// Tv(0).
        /// </summary>
        object NAVTV_OnPush_10 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 202;
                G_ATV.Tv ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 203;
                // Tests NAVTV itself, not an event flag, so the release is detected by reading the
                // input's level.
                while ( Functions.TestForTrue ( ( NAVTV  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 205;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 203;
                    } 
                
                __context__.SourceCodeLine = 207;
                G_ATV.Tv ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.VolumeUp with the hold sequence. The library gets one VolumeUp(1) at the
        /// start and one VolumeUp(0) at release; no repeats are generated here while the input is
        /// held.
        /// </summary>
        object VOLUMEUP_OnPush_11 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 212;
                G_ATV.VolumeUp ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 213;
                // Waits in Delay(1) steps while VOLUMEUP stays high, so a two-second hold keeps
                // this thread looping for those two seconds before sending 0.
                while ( Functions.TestForTrue ( ( VOLUMEUP  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 215;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 213;
                    } 
                
                __context__.SourceCodeLine = 217;
                G_ATV.VolumeUp ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.VolumeDown with the hold sequence: VolumeDown(1), poll VOLUMEDOWN, then
        /// VolumeDown(0).
        /// </summary>
        object VOLUMEDOWN_OnPush_12 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 222;
                G_ATV.VolumeDown ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 223;
                while ( Functions.TestForTrue ( ( VOLUMEDOWN  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 225;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 223;
                    } 
                
                __context__.SourceCodeLine = 227;
                // Ends the VolumeDown press once VOLUMEDOWN reads false.
                G_ATV.VolumeDown ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Screensaver with the hold sequence: Screensaver(1) on push, then
        /// Screensaver(0) after SCREENSAVER drops. Screensaver state coming back from G_ATV arrives
        /// separately through ONUPDATEPOWERSCREENSAVER.
        /// </summary>
        object SCREENSAVER_OnPush_13 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 233;
                G_ATV.Screensaver ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 234;
                while ( Functions.TestForTrue ( ( SCREENSAVER  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 236;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 234;
                    } 
                
                __context__.SourceCodeLine = 238;
                G_ATV.Screensaver ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Sleep with the hold sequence. The ASLEEPFB output is not set here; it
        /// changes only when G_ATV calls ONUPDATEPOWERASLEEP.
        /// </summary>
        object SLEEP_OnPush_14 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 243;
                // Marks the start of the Sleep press. It is paired with Sleep(0) after SLEEP is
                // released.
                G_ATV.Sleep ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 244;
                while ( Functions.TestForTrue ( ( SLEEP  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 246;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 244;
                    } 
                
                __context__.SourceCodeLine = 248;
                G_ATV.Sleep ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.Wake with the hold sequence: Wake(1), wait while WAKE is high, then
        /// Wake(0). AWAKEFB is updated only by ONUPDATEPOWERAWAKE.
        /// </summary>
        object WAKE_OnPush_15 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 253;
                G_ATV.Wake ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 254;
                while ( Functions.TestForTrue ( ( WAKE  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 256;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 254;
                    } 
                
                __context__.SourceCodeLine = 258;
                G_ATV.Wake ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Drives G_ATV.PlayPause with the hold sequence. The MEDIA feedback outputs change only
        /// when the library reports back through the now-playing callbacks.
        /// </summary>
        object PLAYPAUSE_OnPush_16 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 263;
                G_ATV.PlayPause ( (ushort)( 1 )) ; 
                __context__.SourceCodeLine = 264;
                // Waits for PLAYPAUSE to drop before sending PlayPause(0). The hold length is set
                // entirely by how long the input stays high.
                while ( Functions.TestForTrue ( ( PLAYPAUSE  .Value)  ) ) 
                    { 
                    __context__.SourceCodeLine = 266;
                    Functions.Delay (  (int) ( 1 ) ) ; 
                    __context__.SourceCodeLine = 264;
                    } 
                
                __context__.SourceCodeLine = 268;
                G_ATV.PlayPause ( (ushort)( 0 )) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Calls GetInputText once per push. Any text or focus the library reports comes back
        /// through ONUPDATECURRENTTEXT and ONUPDATETEXTFOCUS, not as a return value.
        /// </summary>
        object GETINPUTTEXT_OnPush_17 ( Object __EventInfo__ ) 
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 279;
                G_ATV.GetInputText ( ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Clears by calling the same TextEntry method that TEXTENTRY changes use, with an empty
        /// string instead of the serial input's value.
        /// </summary>
        object CLEARINPUTTEXT_OnPush_18 ( Object __EventInfo__ ) 
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 284;
                // Passes a literal, not TEXTENTRY, so the TEXTENTRY input keeps its last value
                // after a clear.
                G_ATV.TextEntry ( (SimplSharpString)( "") ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Asks the library to refresh its app list. The names arrive later, when G_ATV calls
        /// ONUPDATEAPPLIST with a count.
        /// </summary>
        object REFRESHAPPLIST_OnPush_19 ( Object __EventInfo__ ) 
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 289;
                G_ATV.RefreshAppList ( ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Runs on every change of TEXTENTRY and forwards the whole current string, converted to
        /// SimplSharpString, to TextEntry.
        /// </summary>
        object TEXTENTRY__DOLLAR___OnChange_20 ( Object __EventInfo__ ) 
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 294;
                G_ATV.TextEntry ( ( (CrestronString)TEXTENTRY__DOLLAR__ ).ToSimplSharpString() ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// Forwards each new LAUNCHAPPBYNAME value to LaunchAppByName. The value is passed as
        /// received and is not checked against the names in APPNAME.
        /// </summary>
        object LAUNCHAPPBYNAME__DOLLAR___OnChange_21 ( Object __EventInfo__ )
        
            { 
            SignalEventArgs e = (SignalEventArgs)__EventInfo__;
            try
            {
                SplusExecutionContext __context__ = SplusThreadStartCode(e); 
                __context__.SourceCodeLine = 299;
                G_ATV.LaunchAppByName ( ( (CrestronString)LAUNCHAPPBYNAME__DOLLAR__ ).ToSimplSharpString() ) ; 
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler( e ); }
            return this; 
            }
            
        /// <summary>
        /// G_ATV calls this through UpdateConfigLoaded, assigned in FunctionMain. The value is
        /// copied to CONFIGLOADED unchanged.
        /// </summary>
        public void ONUPDATECONFIGLOADED ( ushort ISCONFIGLOADED )
            { 
            // This try has a finally but no catch, so an exception thrown here goes back to the
            // G_ATV code that invoked the delegate. The other callbacks below have the same
            // structure.
            try
            {
                // Uses the delegate-thread start routine rather than SplusThreadStartCode, because
                // this code is entered from a library call, not from an input event.
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 304;
                CONFIGLOADED  .Value = (ushort) ( ISCONFIGLOADED ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateTrialModeActive and copies the value to TRIALMODEACTIVE.
        /// </summary>
        public void ONUPDATETRIALMODEACTIVE ( ushort ISTRIALMODEACTIVE )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 309;
                TRIALMODEACTIVE  .Value = (ushort) ( ISTRIALMODEACTIVE ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateLicenceKeyOk and copies the value to LICENCEKEYOK.
        /// </summary>
        public void ONUPDATELICENCEKEYOK ( ushort ISLICENCEKEYOK )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 314;
                LICENCEKEYOK  .Value = (ushort) ( ISLICENCEKEYOK ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateAppleTvFound and copies the value to APPLETVFOUND.
        /// </summary>
        public void ONUPDATEAPPLETVFOUND ( ushort ISAPPLETVFOUND )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 319;
                APPLETVFOUND  .Value = (ushort) ( ISAPPLETVFOUND ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateAppleTvConnected and copies the value to APPLETVCONNECTED.
        /// </summary>
        public void ONUPDATEAPPLETVCONNECTED ( ushort ISAPPLETVCONNECTED )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 324;
                APPLETVCONNECTED  .Value = (ushort) ( ISAPPLETVCONNECTED ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateAppleTvVerified and copies the value to APPLETVVERIFIED.
        /// </summary>
        public void ONUPDATEAPPLETVVERIFIED ( ushort ISAPPLETVVERIFIED )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 329;
                APPLETVVERIFIED  .Value = (ushort) ( ISAPPLETVVERIFIED ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateAppleTvSessionActive and copies the value to APPLETVSESSIONACTIVE.
        /// </summary>
        public void ONUPDATEAPPLETVSESSIONACTIVE ( ushort ISAPPLETVSESSIONACTIVE )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 334;
                APPLETVSESSIONACTIVE  .Value = (ushort) ( ISAPPLETVSESSIONACTIVE ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateAppList with a count. It then pulls each name back from
        /// G_ATV.GetAppName and writes it to APPNAME. Outputs past the new count are not cleared:
        /// if a list of 5 is followed by a list of 3, APPNAME[4] and APPNAME[5] keep their old
        /// names.
        /// </summary>
        public void ONUPDATEAPPLIST ( ushort APPLISTSIZE )
            { 
            CrestronString TEMPAPPNAME;
            TEMPAPPNAME  = new CrestronString( CrestronStringEncoding.eEncodingASCII, 100, this );
            
            ushort HOWMANYAPPS = 0;
            
            ushort SEQ = 0;
            
            
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 341;
                // Caps the count at APPNAME's size. For example, 150 becomes 100, 7 stays 7, and 0
                // stays 0, so the loop never indexes past APPNAME[100].
                HOWMANYAPPS = (ushort) ( Functions.Min( 100, (int)APPLISTSIZE ) ) ; 
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 342;
                ushort __FN_FORSTART_VAL__1 = (ushort) ( 1 ) ;
                ushort __FN_FOREND_VAL__1 = (ushort)HOWMANYAPPS; 
                int __FN_FORSTEP_VAL__1 = (int)1; 
                // With the step fixed at 1, the condition reduces to 1 <= SEQ <= HOWMANYAPPS. For
                // a count of 3, SEQ takes the values 1, 2 and 3. For a count of 0, the first test
                // fails and nothing is written. At the cap, SEQ stops at 101, well within ushort
                // range.
                for ( SEQ  = __FN_FORSTART_VAL__1; (__FN_FORSTEP_VAL__1 > 0)  ? ( (SEQ  >= __FN_FORSTART_VAL__1) && (SEQ  <= __FN_FOREND_VAL__1) ) : ( (SEQ  <= __FN_FORSTART_VAL__1) && (SEQ  >= __FN_FOREND_VAL__1) ) ; SEQ  += (ushort)__FN_FORSTEP_VAL__1) 
                    { 
                    __SimplSharpDelegatedThreadContext__.SourceCodeLine = 344;
                    // GetAppName is given SEQ - 1, so library index 0 fills APPNAME[1]. With a
                    // count of 3, indices 0, 1 and 2 go to APPNAME[1], APPNAME[2] and APPNAME[3].
                    TEMPAPPNAME  = (CrestronString) ( (G_ATV.GetAppName( (ushort)( (SEQ - 1) )) ).ToString () ) ; 
                    __SimplSharpDelegatedThreadContext__.SourceCodeLine = 345;
                    ( (CrestronString)APPNAME [ SEQ] ) .UpdateValue ( TEMPAPPNAME  ) ; 
                    __SimplSharpDelegatedThreadContext__.SourceCodeLine = 342;
                    } 
                
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateCurrentText, which is assigned as an SPlusStringDelegate. It
        /// converts the text to a string and writes it to CURRENTTEXT__DOLLAR__.
        /// </summary>
        public void ONUPDATECURRENTTEXT ( SimplSharpString CURRENTTEXT )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 351;
                CURRENTTEXT__DOLLAR__  .UpdateValue ( CURRENTTEXT .ToString() ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateTextFocus and copies the value to INPUTTEXTFOCUS.
        /// </summary>
        public void ONUPDATETEXTFOCUS ( ushort TEXTFOCUS )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 356;
                INPUTTEXTFOCUS  .Value = (ushort) ( TEXTFOCUS ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdatePowerAwake. AWAKEFB, ASLEEPFB and SCREENSAVERFB each have their
        /// own callback, so this method sets only its own output.
        /// </summary>
        public void ONUPDATEPOWERAWAKE ( ushort POWERAWAKE )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 361;
                AWAKEFB  .Value = (ushort) ( POWERAWAKE ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdatePowerAsleep and copies the value to ASLEEPFB.
        /// </summary>
        public void ONUPDATEPOWERASLEEP ( ushort POWERASLEEP )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 366;
                ASLEEPFB  .Value = (ushort) ( POWERASLEEP ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdatePowerScreensaver and copies the value to SCREENSAVERFB.
        /// </summary>
        public void ONUPDATEPOWERSCREENSAVER ( ushort POWERSCREENSAVER )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 371;
                SCREENSAVERFB  .Value = (ushort) ( POWERSCREENSAVER ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateNowPlayingIsPlaying. MEDIAPLAYINGFB, MEDIAPAUSEDFB and
        /// MEDIANOTPLAYINGFB are set by three separate callbacks, and this one writes only
        /// MEDIAPLAYINGFB.
        /// </summary>
        public void ONUPDATENOWPLAYINGISPLAYING ( ushort NOWPLAYINGISPLAYING )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 376;
                MEDIAPLAYINGFB  .Value = (ushort) ( NOWPLAYINGISPLAYING ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateNowPlayingIsPaused and copies the value to MEDIAPAUSEDFB.
        /// </summary>
        public void ONUPDATENOWPLAYINGISPAUSED ( ushort NOWPLAYINGISPAUSED )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 381;
                MEDIAPAUSEDFB  .Value = (ushort) ( NOWPLAYINGISPAUSED ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateNowPlayingNotPlaying and copies the value to MEDIANOTPLAYINGFB.
        /// </summary>
        public void ONUPDATENOWPLAYINGNOTPLAYING ( ushort NOWPLAYINGNOTPLAYING )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 386;
                MEDIANOTPLAYINGFB  .Value = (ushort) ( NOWPLAYINGNOTPLAYING ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateNowPlayingTitle and writes the title text to
        /// NOWPLAYINGTITLE__DOLLAR__.
        /// </summary>
        public void ONUPDATENOWPLAYINGTITLE ( SimplSharpString NOWPLAYINGTITLE )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 391;
                NOWPLAYINGTITLE__DOLLAR__  .UpdateValue ( NOWPLAYINGTITLE .ToString() ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateNowPlayingDuration. The duration arrives as text and is passed on
        /// as received, without parsing.
        /// </summary>
        public void ONUPDATENOWPLAYINGDURATION ( SimplSharpString NOWPLAYINGDURATION )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 396;
                NOWPLAYINGDURATION__DOLLAR__  .UpdateValue ( NOWPLAYINGDURATION .ToString() ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateNowPlayingPosition. The position is passed on as text in whatever
        /// form the library supplies.
        /// </summary>
        public void ONUPDATENOWPLAYINGPOSITION ( SimplSharpString NOWPLAYINGPOSITION )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 401;
                NOWPLAYINGPOSITION__DOLLAR__  .UpdateValue ( NOWPLAYINGPOSITION .ToString() ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Reached through UpdateNowPlayingImageUrl and writes the URL text to
        /// NOWPLAYINGIMAGEURL__DOLLAR__.
        /// </summary>
        public void ONUPDATENOWPLAYINGIMAGEURL ( SimplSharpString NOWPLAYINGIMAGEURL )
            { 
            try
            {
                SplusExecutionContext __SimplSharpDelegatedThreadContext__ = SplusSimplSharpDelegateThreadStartCode();
                __SimplSharpDelegatedThreadContext__.SourceCodeLine = 406;
                NOWPLAYINGIMAGEURL__DOLLAR__  .UpdateValue ( NOWPLAYINGIMAGEURL .ToString() ) ; 
                
            }
            finally
            {
                ObjectFinallyHandler();
            }
            
            }
            
        /// <summary>
        /// Sets up G_ATV for this instance. It assigns the callbacks first, then the image-server
        /// base port, then an optional Initialise, so the outputs are already hooked up by the time
        /// Initialise runs. Reordering these steps would let initialisation proceed before feedback
        /// is wired.
        /// </summary>
        public override object FunctionMain (  object __obj__ ) 
            { 
            try
            {
                SplusExecutionContext __context__ = SplusFunctionMainStartCode();
                
                __context__.SourceCodeLine = 415;
                // Each line uses plain assignment, which replaces any delegate already stored in
                // that member. Fifteen members take SPlusUshortDelegate and five take
                // SPlusStringDelegate, and each cast must match the callback's parameter type.
                G_ATV . UpdateConfigLoaded  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATECONFIGLOADED; 
                __context__.SourceCodeLine = 416;
                G_ATV . UpdateTrialModeActive  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATETRIALMODEACTIVE; 
                __context__.SourceCodeLine = 417;
                G_ATV . UpdateLicenceKeyOk  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATELICENCEKEYOK; 
                __context__.SourceCodeLine = 418;
                G_ATV . UpdateAppleTvFound  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEAPPLETVFOUND; 
                __context__.SourceCodeLine = 419;
                G_ATV . UpdateAppleTvConnected  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEAPPLETVCONNECTED; 
                __context__.SourceCodeLine = 420;
                G_ATV . UpdateAppleTvVerified  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEAPPLETVVERIFIED; 
                __context__.SourceCodeLine = 421;
                G_ATV . UpdateAppleTvSessionActive  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEAPPLETVSESSIONACTIVE; 
                __context__.SourceCodeLine = 422;
                // This callback passes only a count. The names themselves are fetched by
                // ONUPDATEAPPLIST calling back into G_ATV.GetAppName.
                G_ATV . UpdateAppList  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEAPPLIST; 
                __context__.SourceCodeLine = 423;
                G_ATV . UpdateCurrentText  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusStringDelegate)ONUPDATECURRENTTEXT; 
                __context__.SourceCodeLine = 424;
                G_ATV . UpdateTextFocus  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATETEXTFOCUS; 
                __context__.SourceCodeLine = 425;
                G_ATV . UpdatePowerAwake  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEPOWERAWAKE; 
                __context__.SourceCodeLine = 426;
                G_ATV . UpdatePowerAsleep  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEPOWERASLEEP; 
                __context__.SourceCodeLine = 427;
                G_ATV . UpdatePowerScreensaver  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATEPOWERSCREENSAVER; 
                __context__.SourceCodeLine = 428;
                G_ATV . UpdateNowPlayingIsPlaying  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATENOWPLAYINGISPLAYING; 
                __context__.SourceCodeLine = 429;
                G_ATV . UpdateNowPlayingIsPaused  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATENOWPLAYINGISPAUSED; 
                __context__.SourceCodeLine = 430;
                G_ATV . UpdateNowPlayingNotPlaying  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusUshortDelegate)ONUPDATENOWPLAYINGNOTPLAYING; 
                __context__.SourceCodeLine = 431;
                G_ATV . UpdateNowPlayingTitle  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusStringDelegate)ONUPDATENOWPLAYINGTITLE; 
                __context__.SourceCodeLine = 432;
                G_ATV . UpdateNowPlayingDuration  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusStringDelegate)ONUPDATENOWPLAYINGDURATION; 
                __context__.SourceCodeLine = 433;
                G_ATV . UpdateNowPlayingPosition  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusStringDelegate)ONUPDATENOWPLAYINGPOSITION; 
                __context__.SourceCodeLine = 434;
                G_ATV . UpdateNowPlayingImageUrl  = (Zenvatix.SimplSharp.CompanionLink.CLinkSPlus.SPlusStringDelegate)ONUPDATENOWPLAYINGIMAGEURL; 
                __context__.SourceCodeLine = 435;
                // Passes the parameter before Initialise, so the library already has the port
                // value by the time initialisation starts.
                G_ATV . SetImageServerBasePort( (ushort)( IMAGESERVERBASEPORT  .Value ) ) ; 
                __context__.SourceCodeLine = 436;
                // Triggers only on an exact value of 1. An AUTOINIT of 0 or 2 skips this, leaving
                // MANUALINITIALISE as the only way to call Initialise.
                if ( Functions.TestForTrue  ( ( Functions.BoolToInt (AUTOINIT  .Value == 1))  ) ) 
                    {
                    __context__.SourceCodeLine = 438;
                    G_ATV.Initialise ( ( (CrestronString)APPLETVNAME ).ToSimplSharpString() ) ; 
                    }
                
                
            }
            catch(Exception e_) { ObjectCatchHandler(e_); }
            finally { ObjectFinallyHandler(); }
            // Returns the argument it received. Exceptions from the setup above go to
            // ObjectCatchHandler, so any delegate assignments made before a failure remain in
            // place.
            return __obj__; 
            }
            
        /// <summary>
        /// Creates every signal and parameter under its index constant and adds it to the matching
        /// list. Handlers are attached only after all signals exist, and NVRAM is assigned last.
        /// </summary>
        public override void LogosSplusInitialize()
        {
            // The SocketInfo is built with 1 and this instance, and its ResolveHostName is stored
            // on InitialParametersClass.
            SocketInfo __socketinfo__ = new SocketInfo( 1, this );
            InitialParametersClass.ResolveHostName = __socketinfo__.ResolveHostName;
            _SplusNVRAM = new SplusNVRAM( this );
            
            MANUALINITIALISE = new DigitalInput( MANUALINITIALISE__DigitalInput__, this );
            m_DigitalInputList.Add( MANUALINITIALISE__DigitalInput__, MANUALINITIALISE );
            
            RESETCONNECTION = new DigitalInput( RESETCONNECTION__DigitalInput__, this );
            m_DigitalInputList.Add( RESETCONNECTION__DigitalInput__, RESETCONNECTION );
            
            ENABLEDEBUG = new DigitalInput( ENABLEDEBUG__DigitalInput__, this );
            m_DigitalInputList.Add( ENABLEDEBUG__DigitalInput__, ENABLEDEBUG );
            
            NAVUP = new DigitalInput( NAVUP__DigitalInput__, this );
            m_DigitalInputList.Add( NAVUP__DigitalInput__, NAVUP );
            
            NAVDOWN = new DigitalInput( NAVDOWN__DigitalInput__, this );
            m_DigitalInputList.Add( NAVDOWN__DigitalInput__, NAVDOWN );
            
            NAVLEFT = new DigitalInput( NAVLEFT__DigitalInput__, this );
            m_DigitalInputList.Add( NAVLEFT__DigitalInput__, NAVLEFT );
            
            NAVRIGHT = new DigitalInput( NAVRIGHT__DigitalInput__, this );
            m_DigitalInputList.Add( NAVRIGHT__DigitalInput__, NAVRIGHT );
            
            NAVSELECT = new DigitalInput( NAVSELECT__DigitalInput__, this );
            m_DigitalInputList.Add( NAVSELECT__DigitalInput__, NAVSELECT );
            
            NAVMENU = new DigitalInput( NAVMENU__DigitalInput__, this );
            m_DigitalInputList.Add( NAVMENU__DigitalInput__, NAVMENU );
            
            NAVTV = new DigitalInput( NAVTV__DigitalInput__, this );
            m_DigitalInputList.Add( NAVTV__DigitalInput__, NAVTV );
            
            VOLUMEUP = new DigitalInput( VOLUMEUP__DigitalInput__, this );
            m_DigitalInputList.Add( VOLUMEUP__DigitalInput__, VOLUMEUP );
            
            VOLUMEDOWN = new DigitalInput( VOLUMEDOWN__DigitalInput__, this );
            m_DigitalInputList.Add( VOLUMEDOWN__DigitalInput__, VOLUMEDOWN );
            
            SCREENSAVER = new DigitalInput( SCREENSAVER__DigitalInput__, this );
            m_DigitalInputList.Add( SCREENSAVER__DigitalInput__, SCREENSAVER );
            
            SLEEP = new DigitalInput( SLEEP__DigitalInput__, this );
            m_DigitalInputList.Add( SLEEP__DigitalInput__, SLEEP );
            
            WAKE = new DigitalInput( WAKE__DigitalInput__, this );
            m_DigitalInputList.Add( WAKE__DigitalInput__, WAKE );
            
            PLAYPAUSE = new DigitalInput( PLAYPAUSE__DigitalInput__, this );
            m_DigitalInputList.Add( PLAYPAUSE__DigitalInput__, PLAYPAUSE );
            
            GETINPUTTEXT = new DigitalInput( GETINPUTTEXT__DigitalInput__, this );
            m_DigitalInputList.Add( GETINPUTTEXT__DigitalInput__, GETINPUTTEXT );
            
            CLEARINPUTTEXT = new DigitalInput( CLEARINPUTTEXT__DigitalInput__, this );
            m_DigitalInputList.Add( CLEARINPUTTEXT__DigitalInput__, CLEARINPUTTEXT );
            
            REFRESHAPPLIST = new DigitalInput( REFRESHAPPLIST__DigitalInput__, this );
            m_DigitalInputList.Add( REFRESHAPPLIST__DigitalInput__, REFRESHAPPLIST );
            
            CONFIGLOADED = new DigitalOutput( CONFIGLOADED__DigitalOutput__, this );
            m_DigitalOutputList.Add( CONFIGLOADED__DigitalOutput__, CONFIGLOADED );
            
            TRIALMODEACTIVE = new DigitalOutput( TRIALMODEACTIVE__DigitalOutput__, this );
            m_DigitalOutputList.Add( TRIALMODEACTIVE__DigitalOutput__, TRIALMODEACTIVE );
            
            LICENCEKEYOK = new DigitalOutput( LICENCEKEYOK__DigitalOutput__, this );
            m_DigitalOutputList.Add( LICENCEKEYOK__DigitalOutput__, LICENCEKEYOK );
            
            APPLETVFOUND = new DigitalOutput( APPLETVFOUND__DigitalOutput__, this );
            m_DigitalOutputList.Add( APPLETVFOUND__DigitalOutput__, APPLETVFOUND );
            
            APPLETVCONNECTED = new DigitalOutput( APPLETVCONNECTED__DigitalOutput__, this );
            m_DigitalOutputList.Add( APPLETVCONNECTED__DigitalOutput__, APPLETVCONNECTED );
            
            APPLETVVERIFIED = new DigitalOutput( APPLETVVERIFIED__DigitalOutput__, this );
            m_DigitalOutputList.Add( APPLETVVERIFIED__DigitalOutput__, APPLETVVERIFIED );
            
            APPLETVSESSIONACTIVE = new DigitalOutput( APPLETVSESSIONACTIVE__DigitalOutput__, this );
            m_DigitalOutputList.Add( APPLETVSESSIONACTIVE__DigitalOutput__, APPLETVSESSIONACTIVE );
            
            SCREENSAVERFB = new DigitalOutput( SCREENSAVERFB__DigitalOutput__, this );
            m_DigitalOutputList.Add( SCREENSAVERFB__DigitalOutput__, SCREENSAVERFB );
            
            ASLEEPFB = new DigitalOutput( ASLEEPFB__DigitalOutput__, this );
            m_DigitalOutputList.Add( ASLEEPFB__DigitalOutput__, ASLEEPFB );
            
            AWAKEFB = new DigitalOutput( AWAKEFB__DigitalOutput__, this );
            m_DigitalOutputList.Add( AWAKEFB__DigitalOutput__, AWAKEFB );
            
            MEDIAPLAYINGFB = new DigitalOutput( MEDIAPLAYINGFB__DigitalOutput__, this );
            m_DigitalOutputList.Add( MEDIAPLAYINGFB__DigitalOutput__, MEDIAPLAYINGFB );
            
            MEDIAPAUSEDFB = new DigitalOutput( MEDIAPAUSEDFB__DigitalOutput__, this );
            m_DigitalOutputList.Add( MEDIAPAUSEDFB__DigitalOutput__, MEDIAPAUSEDFB );
            
            MEDIANOTPLAYINGFB = new DigitalOutput( MEDIANOTPLAYINGFB__DigitalOutput__, this );
            m_DigitalOutputList.Add( MEDIANOTPLAYINGFB__DigitalOutput__, MEDIANOTPLAYINGFB );
            
            INPUTTEXTFOCUS = new DigitalOutput( INPUTTEXTFOCUS__DigitalOutput__, this );
            m_DigitalOutputList.Add( INPUTTEXTFOCUS__DigitalOutput__, INPUTTEXTFOCUS );
            
            // The second argument, 128, is the length given to TEXTENTRY. LAUNCHAPPBYNAME below is
            // given 100.
            TEXTENTRY__DOLLAR__ = new StringInput( TEXTENTRY__DOLLAR____AnalogSerialInput__, 128, this );
            m_StringInputList.Add( TEXTENTRY__DOLLAR____AnalogSerialInput__, TEXTENTRY__DOLLAR__ );
            
            LAUNCHAPPBYNAME__DOLLAR__ = new StringInput( LAUNCHAPPBYNAME__DOLLAR____AnalogSerialInput__, 100, this );
            m_StringInputList.Add( LAUNCHAPPBYNAME__DOLLAR____AnalogSerialInput__, LAUNCHAPPBYNAME__DOLLAR__ );
            
            CURRENTTEXT__DOLLAR__ = new StringOutput( CURRENTTEXT__DOLLAR____AnalogSerialOutput__, this );
            m_StringOutputList.Add( CURRENTTEXT__DOLLAR____AnalogSerialOutput__, CURRENTTEXT__DOLLAR__ );
            
            NOWPLAYINGTITLE__DOLLAR__ = new StringOutput( NOWPLAYINGTITLE__DOLLAR____AnalogSerialOutput__, this );
            m_StringOutputList.Add( NOWPLAYINGTITLE__DOLLAR____AnalogSerialOutput__, NOWPLAYINGTITLE__DOLLAR__ );
            
            NOWPLAYINGDURATION__DOLLAR__ = new StringOutput( NOWPLAYINGDURATION__DOLLAR____AnalogSerialOutput__, this );
            m_StringOutputList.Add( NOWPLAYINGDURATION__DOLLAR____AnalogSerialOutput__, NOWPLAYINGDURATION__DOLLAR__ );
            
            NOWPLAYINGPOSITION__DOLLAR__ = new StringOutput( NOWPLAYINGPOSITION__DOLLAR____AnalogSerialOutput__, this );
            m_StringOutputList.Add( NOWPLAYINGPOSITION__DOLLAR____AnalogSerialOutput__, NOWPLAYINGPOSITION__DOLLAR__ );
            
            NOWPLAYINGIMAGEURL__DOLLAR__ = new StringOutput( NOWPLAYINGIMAGEURL__DOLLAR____AnalogSerialOutput__, this );
            m_StringOutputList.Add( NOWPLAYINGIMAGEURL__DOLLAR____AnalogSerialOutput__, NOWPLAYINGIMAGEURL__DOLLAR__ );
            
            // Capacity 100 matches the cap in ONUPDATEAPPLIST. Elements are stored at positions 1
            // to 100, and position i+1 uses key APPNAME base plus i.
            APPNAME = new InOutArray<StringOutput>( 100, this );
            for( uint i = 0; i < 100; i++ )
            {
                // The i+1 offset keeps the array one-based, which is what ONUPDATEAPPLIST relies
                // on when it writes APPNAME[SEQ] starting at SEQ = 1.
                APPNAME[i+1] = new StringOutput( APPNAME__AnalogSerialOutput__ + i, this );
                m_StringOutputList.Add( APPNAME__AnalogSerialOutput__ + i, APPNAME[i+1] );
            }
            
            AUTOINIT = new UShortParameter( AUTOINIT__Parameter__, this );
            m_ParameterList.Add( AUTOINIT__Parameter__, AUTOINIT );
            
            IMAGESERVERBASEPORT = new UShortParameter( IMAGESERVERBASEPORT__Parameter__, this );
            m_ParameterList.Add( IMAGESERVERBASEPORT__Parameter__, IMAGESERVERBASEPORT );
            
            APPLETVNAME = new StringParameter( APPLETVNAME__Parameter__, this );
            m_ParameterList.Add( APPLETVNAME__Parameter__, APPLETVNAME );
            
            
            // The one-shot handlers are registered with false as the wrapper's second argument.
            // The thirteen held-button handlers below use true.
            MANUALINITIALISE.OnDigitalPush.Add( new InputChangeHandlerWrapper( MANUALINITIALISE_OnPush_0, false ) );
            RESETCONNECTION.OnDigitalPush.Add( new InputChangeHandlerWrapper( RESETCONNECTION_OnPush_1, false ) );
            ENABLEDEBUG.OnDigitalPush.Add( new InputChangeHandlerWrapper( ENABLEDEBUG_OnPush_2, false ) );
            // ENABLEDEBUG is the only input with both a push and a release handler, which is what
            // lets DebugIsOn follow its level.
            ENABLEDEBUG.OnDigitalRelease.Add( new InputChangeHandlerWrapper( ENABLEDEBUG_OnRelease_3, false ) );
            // Held-button handlers start here, each registered with true. NAVUP through PLAYPAUSE
            // each loop until their input drops.
            NAVUP.OnDigitalPush.Add( new InputChangeHandlerWrapper( NAVUP_OnPush_4, true ) );
            NAVDOWN.OnDigitalPush.Add( new InputChangeHandlerWrapper( NAVDOWN_OnPush_5, true ) );
            NAVLEFT.OnDigitalPush.Add( new InputChangeHandlerWrapper( NAVLEFT_OnPush_6, true ) );
            NAVRIGHT.OnDigitalPush.Add( new InputChangeHandlerWrapper( NAVRIGHT_OnPush_7, true ) );
            NAVSELECT.OnDigitalPush.Add( new InputChangeHandlerWrapper( NAVSELECT_OnPush_8, true ) );
            NAVMENU.OnDigitalPush.Add( new InputChangeHandlerWrapper( NAVMENU_OnPush_9, true ) );
            NAVTV.OnDigitalPush.Add( new InputChangeHandlerWrapper( NAVTV_OnPush_10, true ) );
            VOLUMEUP.OnDigitalPush.Add( new InputChangeHandlerWrapper( VOLUMEUP_OnPush_11, true ) );
            VOLUMEDOWN.OnDigitalPush.Add( new InputChangeHandlerWrapper( VOLUMEDOWN_OnPush_12, true ) );
            SCREENSAVER.OnDigitalPush.Add( new InputChangeHandlerWrapper( SCREENSAVER_OnPush_13, true ) );
            SLEEP.OnDigitalPush.Add( new InputChangeHandlerWrapper( SLEEP_OnPush_14, true ) );
            WAKE.OnDigitalPush.Add( new InputChangeHandlerWrapper( WAKE_OnPush_15, true ) );
            PLAYPAUSE.OnDigitalPush.Add( new InputChangeHandlerWrapper( PLAYPAUSE_OnPush_16, true ) );
            GETINPUTTEXT.OnDigitalPush.Add( new InputChangeHandlerWrapper( GETINPUTTEXT_OnPush_17, false ) );
            CLEARINPUTTEXT.OnDigitalPush.Add( new InputChangeHandlerWrapper( CLEARINPUTTEXT_OnPush_18, false ) );
            REFRESHAPPLIST.OnDigitalPush.Add( new InputChangeHandlerWrapper( REFRESHAPPLIST_OnPush_19, false ) );
            // The two serial inputs use OnSerialChange, so each new value runs its handler once.
            TEXTENTRY__DOLLAR__.OnSerialChange.Add( new InputChangeHandlerWrapper( TEXTENTRY__DOLLAR___OnChange_20, false ) );
            LAUNCHAPPBYNAME__DOLLAR__.OnSerialChange.Add( new InputChangeHandlerWrapper( LAUNCHAPPBYNAME__DOLLAR___OnChange_21, false ) );
            // Runs after every handler is attached, and before the structure is exposed through
            // NVRAM.
            _SplusNVRAM.PopulateCustomAttributeList( true );
            
            NVRAM = _SplusNVRAM;
            
        }
        
        public override void LogosSimplSharpInitialize()
        {
            // The only place G_ATV is assigned. FunctionMain and every handler depend on this
            // having run.
            G_ATV = new Zenvatix.SimplSharp.CompanionLink.CLinkSPlus();
            
        }
        
        /// <summary>
        /// Passes the instance name, reference ID and encoding straight to the SplusObject base and
        /// does nothing else.
        /// </summary>
        public UserModuleClass_APPLE_TV_CLIENT__ZENVATIX__V4_04 ( string InstanceName, string ReferenceID, Crestron.Logos.SplusObjects.CrestronStringEncoding nEncodingType ) : base( InstanceName, ReferenceID, nEncodingType ) {}
        /// <summary>
        /// Returns 1 for null and 0 otherwise, giving an integer result instead of a bool.
        /// </summary>
        public int IsNull ( object obj ){ return (obj == null) ? 1 : 0; }
        
    }
    
}
