/*
 * Declares the contracts shared by register-bound controls and devices. IModbusControl describes
 * an element that maps a block of words at Offset plus Address, reads, caches and saves them, and
 * refreshes its display; containers such as modbusForm pass its settings down to their children.
 * IModbusDevice extends the library's IModbusMaster with a connection and polling lifecycle, a set
 * of attached controls, a cache and three events. IModbusDeviceGsm adds transfers between the
 * device and files.
 */
using System;
using System.Collections.Generic;
using Modbus.Device;
using Piattaforma.modbusDevices;

namespace Piattaforma.Interfaces
{
    /// <summary>
    /// With RELATIVO, modbusForm computes its Offset from the parent control's Offset plus Address;
    /// with ASSOLUTO that Offset is zero.
    /// </summary>
    public enum AddressType { ASSOLUTO, RELATIVO }
    public enum Frequency { UNA_VOLTA, UNO_SU_4, UNO_SU_2, REALTIME };
    public enum state { OFFLINE, OPENING, ONLINE, POLLING, TIMEOUT, PAUSE, CLOSING,FILE_TRANSFER};


    public interface IModbusControl
    {
        IModbusDevice Device { get; set; }
        ushort Offset { get; set; }
        ushort Address { get; set; }
        ushort Words { get; set; }
        bool Cache { get; set; }
        Frequency Frequency { get; set; }
        AddressType Addressing { get; set; }
        ushort[] ReadData();
        ushort[] GetData() ;
        void SaveData();
        void UpdateGui();
        void Reset();
        bool Pause { get; set; }
        bool isRead { get; }
    }


    public interface IModbusDevice : IModbusMaster,IDisposable
    {
        string Source { get; set; }
        byte Slave { get; set; }
        string Number { get; set; }
        ushort Size { get; }
        state State { get; set; }
        bool IsOpen { get; }
        bool IsPolling { get; }
        bool IsPausing { get; }
        bool IsTimeout { get; }
        bool IsClosing { get; }
        bool IsOffline { get; }
        bool IsFirmwareUpgrading { get; }
		
		ICollection<IModbusControl> ModbusControls { get; }

        DateTime Start { get; }
        modbusCache Cache { get; }

        
        void Open();
        void Close();

        void StartPolling();
        void ResumePolling();
        void PausePolling();
        void StopPolling();

        void Add(IModbusControl control);
        void Remove(IModbusControl control);
        void Save();
        void SaveAs(string filename);
        void FirmwareUpgrade(string filename);
        void Error(Exception ex);
        void Error(string msg);
        /// <summary>
        /// modbusForm casts ExceptionOccurred arguments to EventString and ProgressChanged
        /// arguments to ProgressChangedEventArgs, so raisers must use those types.
        /// </summary>
        event EventHandler ExceptionOccurred;
        event EventHandler StateChanged;
        event EventHandler ProgressChanged;
        
        void TimeoutHandler();
        void IOExceptionHandler();
       
    }

    public interface IModbusDeviceGsm : IModbusDevice
    { 
          void SaveOnGsm(string filename);
          void SaveGsmToFile(string filename);
    }
}
