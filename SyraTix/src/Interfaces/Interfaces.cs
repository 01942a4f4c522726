/*
 * Declares the contracts of the TV controls. Every control interface except IHbbtvControl extends
 * IState, so TvControl can keep them in one list and query a shared CanGetState flag and GetState
 * call.
 */
using SyraTix.Controls;
using IIscAppLoaderInterfaces;

namespace SyraTix.Interfaces
{
    public interface IHbbtvControl
    {
        void ShowLink(string url);

        void DisplayAllOsdText(string text);
    }

    /// <summary>
    /// CanGetState is writable; VolumeAbsoluteControl sets it on each GetState to record whether a
    /// usable answer came back.
    /// </summary>
    public interface IState
    {
        bool CanGetState { get; set; }
        ITvResponse GetState();
    }

    public interface IMuteControl : IState
    {
        bool? IsMute();
        void Mute(bool on);
    }

    public interface ISwitchOnOffControl : IState
    {
        bool Switch(bool on);
        bool? GetCurrentOnOffState();
    }

    public interface IProgramZapControl : IState
    {
        bool ZapToProgram(uint value);
        bool Zapping(bool up);
        uint? GetCurrentProgramNumber();
        bool LastView();
    }

    public interface ISourceControl : IState
    {
        bool SetTvSource(byte sourceNumber);
        byte? GetCurrentSourceNumber();
    }

    /// <summary>
    /// Volume values here are KnxVolume, whereas IVolumeAbsoluteControl uses TvVolume.
    /// </summary>
    public interface IVolumeDimmingControl : IState
    {
        void SetRelativeVolume(DptControlDimmingBlinds dimmingControl);
        void SetTargetValue(KnxVolume value);
        void SetDimmerState(bool on);
        bool IsOn();
        KnxVolume GetVolume();
        KnxVolume GetLastNonMuteVolume();
        void UpdateDeviceStatus(out bool sendDefaultValuesToKnx);
    }

    public interface IVolumeAbsoluteControl : IState
    {
        TvVolume GetVolume();
        void SetVolumeAbsolute(TvVolume value);
    }
}
