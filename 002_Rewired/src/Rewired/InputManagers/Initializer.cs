/*
 * On Linux, picks the input source object for the input manager, trying SDL3, then SDL2, then a
 * native composite manager, and returns null on other platforms or when every attempt throws. Each
 * failed SDL attempt logs an error and rewrites the config's primary-source setting to the next
 * option, which is what lets control fall into the following block. CreateTool separately maps an
 * exact source name to the matching element identifier tool.
 */
using UnityEngine;
using Rewired.Data;
using Rewired.Utils;
using Rewired.Utils.Interfaces;
using Rewired.Platforms;
using Rewired.InputManagers;
using Rewired.Interfaces;
using Rewired.InputSources.SDL2;
using Rewired.InputSources.SDL3;
using System;

namespace Rewired.InputManagers {

    [CustomObfuscation(rename=false)]
    [CustomClassObfuscation(renamePrivateMembers=true, renamePubIntMembers=false)]
    class Initializer : PlatformInitializer {

        /// <summary>
        /// Shared instance, created on the first call to GetPlatformInitializer and returned
        /// unchanged after that.
        /// </summary>
        static PlatformInitializer pI;

        public static PlatformInitializer GetPlatformInitializer() {
            if(pI == null) pI = new Initializer();
            return pI;
        }

        /// <summary>
        /// If the setting starts as Native, both SDL blocks are skipped. If the SDL3 constructor
        /// throws, the setting becomes SDL2 and the SDL2 test that follows is true.
        /// </summary>
        public override object Initialize(IConfigVars_Internal configVars) {
            if(UnityTools.platform == Rewired.Platforms.Platform.Linux) {
                // This cast sits outside every try block, so a config object of another type
                // throws here instead of falling back.
                ConfigVars cVars = (ConfigVars)configVars;

                // SDL3
                if(cVars.linux_primaryInputSource == LinuxStandalonePrimaryInputSource.SDL3) {
                    try {
                        // use SDL3
                        var inputSource = new Sdl3InputSourceImpl(
                            cVars, 
                            ReInput.GetHardwareJoystickMap_InputManager,
                            ReInput.GetNewJoystickId,
                            true,
                            false,
                            false
                            );
                        if(inputSource == null) throw new System.Exception();
                        return inputSource;
                    } catch {
                        // Unable to initalize
                        Logger.LogError("SDL3 could not be initialized! Make sure you have the SDL3 library installed.");
                        // Mutates the caller's config object, so after this call it records SDL2
                        // rather than the SDL3 originally requested.
                        cVars.linux_primaryInputSource = LinuxStandalonePrimaryInputSource.SDL2; // fall back to SDL2
                    }
                }

                // SDL2
                if(cVars.linux_primaryInputSource == LinuxStandalonePrimaryInputSource.SDL2) {
                    try {
                        // use SDL2
                        var inputSource = new Sdl2InputSourceImpl(
                            cVars, 
                            ReInput.GetHardwareJoystickMap_InputManager,
                            ReInput.GetNewJoystickId,
                            true,
                            false,
                            false
                            );
                        if(inputSource == null) throw new System.Exception();
                        return inputSource;
                    } catch {
                        // Unable to initalize
                        Logger.LogError("SDL2 could not be initialized! Make sure you have the SDL2 library installed.");
                        // The same downgrade as above. From here on, the setting records Native.
                        cVars.linux_primaryInputSource = LinuxStandalonePrimaryInputSource.Native; // fall back to native
                    }
                }

                // Native
                try {
                    // Reached whenever neither SDL branch returned, whatever the setting holds, so
                    // the native manager is the last attempt.
                    return new CompositeInputManager(
                        cVars, 
                        ReInput.GetHardwareJoystickMap_InputManager,
                        ReInput.GetNewJoystickId
                        );
                } catch {
                    // Unable to initalize
                    Logger.LogWarning("Unable to initialize Linux native input source. Falling back to Unity input.");
                }
            }
            // Null covers both non-Linux platforms and a failed native start. In the second case
            // the warning above reports a fallback to Unity input.
            return null;
        }

        /// <summary>
        /// Comparisons are ordinal and case-sensitive, so "sdl2" or a null string matches nothing
        /// and yields null.
        /// </summary>
        public override IElementIdentifierTool CreateTool(string inputSourceString) {
            if(String.Equals(inputSourceString, "Linux", StringComparison.Ordinal)) {
                return new LinuxJoystickIdentifier();
            }
            if(String.Equals(inputSourceString, "SDL3", StringComparison.Ordinal)) {
                return new Sdl3JoystickIdentifier();
            }
            if(string.Equals(inputSourceString, "SDL2", System.StringComparison.Ordinal)) {
                return new Sdl2JoystickIdentifier();
            }
            return null;
        }
    }
}
