/*
 * Defines the two working modes and the two audio input kinds.
 */
namespace Simul.Models;
public enum AppMode{Listen=0,SpeakForMe=1}
public enum AudioInputKind{ComputerAudio=0,Microphone=1}
