/*
 * Turns Unity's focus and pause callbacks into one stream of foreground and background changes.
 * Both callbacks pass through `OnAppStateChangeInternal`. It drops a repeat of the last event name
 * arriving within one second, so a pause and a focus loss reported together count once. When an
 * event passes, it sets `isAppPaused`, raises the static event, then calls the virtual hooks for
 * subclasses.
 */
using UnityEngine;
using Cyvibex.L10n;

public class AppStateController: MonoBehaviour
{
    private bool isAppInFocus = true;
    private bool isAppInBackground;
    private float lastTimeForModeToggle;
    /// <summary>
    /// Starts empty, so the first named event always passes the filter.
    /// </summary>
    private string lastBackgroundEvent = "";

    public delegate void AppStateChangeCallback(bool isBackground, string flavor);

    /// <summary>
    /// Static, so subscribers hear state changes from every instance of this component.
    /// </summary>
    public static event AppStateChangeCallback OnAppStateChangeEvent;
    
    [HideInInspector] 
    public bool isAppPaused;

    private bool isInKnownFocusLoss;

    protected virtual void OnApplicationForeground() {}
    protected virtual void OnApplicationBackground() {}

    protected virtual void OnApplicationStateChange( bool isBgEvent, string eventName, string flavor, float delta ) {}

    // The "flavor" argument it's just a way to determine what event source is, so developer can make 
    // different actions for pause/focus cases
    private void OnAppStateChangeInternal(bool isBgEvent, string eventName, string flavor){

        float currentTime = Time.realtimeSinceStartup;
        float deltaTime = currentTime - lastTimeForModeToggle;

        // For example, a pause at 10.0 s and then a focus loss at 10.3 s both arrive as
        // "appBackground", so the second is ignored. A different name, or a gap of more than one
        // second, always passes.
        if ( !lastBackgroundEvent.Equals( eventName ) || deltaTime > 1.0f ) 
        {
            isAppPaused = isBgEvent;
            if(OnAppStateChangeEvent != null)
                OnAppStateChangeEvent( isBgEvent, flavor );

            // Handlers run in a fixed order: the static event first, then the general hook, then
            // the foreground or background hook.
            OnApplicationStateChange( isBgEvent, eventName, flavor, deltaTime );

            if(!isBgEvent) {
                OnApplicationForeground();
            } else {
                OnApplicationBackground();
            }

            // The name and time are stored only after the handlers run, and only for events that
            // passed.
            lastBackgroundEvent = eventName;        
            lastTimeForModeToggle = currentTime;
        }
    }

    void OnApplicationFocus(bool hasFocus){
        // While the platform reports a known focus loss, the first loss of focus and the focus
        // gain that follows are both swallowed, so neither reaches the handlers.
        if (PlatformAPIs.isKnownFocusLoss && !hasFocus && !isInKnownFocusLoss) {
            isInKnownFocusLoss = true;
            return;
        } else if (PlatformAPIs.isKnownFocusLoss && hasFocus && isInKnownFocusLoss) {
            isInKnownFocusLoss = false;
            return;
        }

        isAppInFocus = hasFocus;
        OnAppStateChangeInternal(!isAppInFocus, (!isAppInFocus) ? "appBackground" : "appForeground", "appFocus");
    }

    void OnApplicationPause(bool pauseStatus){
        // A pause clears the known-loss flag, so the next focus gain is handled normally instead
        // of being swallowed.
        isInKnownFocusLoss = false;
        isAppInBackground = pauseStatus;
        OnAppStateChangeInternal(isAppInBackground, (isAppInBackground) ? "appBackground" : "appForeground", "appPause");
    }
}
