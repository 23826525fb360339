using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CyleTix.Win7Shield {
    /// <summary>Windows 7's process-start inspection path. Captured image
    /// paths are later re-verified by Terminate before any kill is attempted.</summary>
    public sealed class ProcessStartMonitor:IDisposable {
        readonly object _gate=new object();
        readonly Action<int,string> _started;
        readonly Action<string> _problem;
        ManagementEventWatcher _watcher;
        Timer _retry;
        bool _disposed;
        const uint QueryLimitedInformation=0x1000;
        [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder name,ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>true once the WMI watcher subscription is live; false while retrying</summary>
        public bool Running{get;private set;}

        public ProcessStartMonitor(Action<int,string> started,Action<string> problem){_started=started;_problem=problem;}

        /// <summary>subscribes to new starts, then snapshots existing processes</summary>
        public void Start(){
            // The subscription comes first, so a process that starts during the snapshot is seen by
            // one or both of them and never goes uninspected.
            TrySubscribe();
            foreach(var process in Process.GetProcesses())using(process){
                string image=ImagePath(process.Id);
                if(image!=null)_started(process.Id,image);
            }
        }

        void TrySubscribe(){
            lock(_gate){
                // Checked under the gate, because the retry timer and OnStopped can race with a
                // subscribe already in progress or with Dispose.
                if(_disposed||Running)return;
                ManagementEventWatcher watcher=null;
                try {
                    watcher=new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                    watcher.EventArrived+=delegate(object _,EventArrivedEventArgs e){OnStarted(e.NewEvent);};
                    watcher.Stopped+=delegate(object _,StoppedEventArgs _){OnStopped();};
                    watcher.Start();
                    // Running is set only after Start succeeds, and the retry timer is dropped
                    // once subscribed.
                    _watcher=watcher;Running=true;
                    _retry?.Dispose();_retry=null;
                } catch(Exception ex) when(ex is ManagementException||ex is UnauthorizedAccessException||ex is COMException) {
                    watcher?.Dispose();
                    _problem("Process-start monitoring is unavailable: "+ex.GetType().Name+" "+ex.Message);
                    // Retries every 60 seconds. Only one timer ever exists, and it is reused
                    // across failures.
                    if(_retry==null)_retry=new Timer(delegate(object _){TrySubscribe();},null,60000,60000);
                }
            }
        }

        void OnStopped(){
            lock(_gate){
                if(_disposed)return;
                Running=false;
                // The stopped watcher is released here; a later retry subscribes a new one.
                var stopped=_watcher;_watcher=null;stopped?.Dispose();
                _problem("Process-start monitoring stopped; retrying.");
                if(_retry==null)_retry=new Timer(delegate(object _){TrySubscribe();},null,60000,60000);
            }
        }

        /// <summary>
        /// The process may already have exited by the time the event arrives. A null image path is
        /// then skipped rather than reported.
        /// </summary>
        void OnStarted(ManagementBaseObject trace){using(trace){int pid=Convert.ToInt32(trace["ProcessID"]);string image=ImagePath(pid);if(image!=null)_started(pid,image);}}

        /// <summary>full image path, or null when the process is gone or denied</summary>
        public static string ImagePath(int pid){
            IntPtr handle=OpenProcess(QueryLimitedInformation,false,pid);
            if(handle==IntPtr.Zero)return null;
            try{
                // 32768 characters covers the longest extended-length Windows path.
                var name=new StringBuilder(32768);int size=name.Capacity;
                return QueryFullProcessImageName(handle,0,name,ref size)?name.ToString():null;
            }finally{CloseHandle(handle);}
        }

        /// <summary>Terminates only if the live image path still matches.</summary>
        public static bool Terminate(int pid,string image){
            // PIDs 0 through 4 are the idle and System processes, and the monitor never kills its
            // own process.
            if(pid<=4||pid==Process.GetCurrentProcess().Id)return false;
            // The PID may have been reused since the image was captured, so the live path must
            // still match before Kill.
            if(!string.Equals(ImagePath(pid),image,StringComparison.OrdinalIgnoreCase))return false;
            // Returns true only when the process has actually exited within 5 seconds of Kill.
            try{using(var process=Process.GetProcessById(pid)){process.Kill();return process.WaitForExit(5000);}}
            catch(Exception ex) when(ex is ArgumentException || ex is InvalidOperationException || ex is Win32Exception){return false;}
        }

        public static int TerminateByImage(string image){int count=0;foreach(var process in Process.GetProcesses())using(process)if(Terminate(process.Id,image))count++;return count;}

        /// <summary>
        /// Stop can throw if WMI has already gone away. That is ignored so the watcher is still
        /// disposed.
        /// </summary>
        public void Dispose(){lock(_gate){_disposed=true;Running=false;_retry?.Dispose();try{_watcher?.Stop();}catch(Exception ex) when(ex is ManagementException||ex is COMException){}_watcher?.Dispose();}}
    }
}
