/*
 * Base for a tutorial step tied to the user's server-side progress. CurrentStep gives the user's
 * step only when this concrete class carries a matching TutorialStepAttribute, and StartTutorial
 * hands that step to OnStartTutorial. CompleteStep reports the step to the server and then calls
 * OnStepCompleted or OnStepNotCompleted. On failure the default forces the whole tutorial complete
 * and returns to the Lobby scene.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;

public abstract class TutorialStep
{
    public static readonly uint COMPLETED = 9999;

    public uint? CurrentStep
    {
        get
        {
            if (User.Me == null) return null;

            uint step = User.Me.TutorialStep;

            // Only attributes declared on the concrete class count. Example: for a class tagged
            // with steps 3 and 4, a user at step 4 gives 4 and a user at step 5 gives null.
            var attributes = this.GetType().GetCustomAttributes(typeof(TutorialStepAttribute), false);
            foreach (TutorialStepAttribute attribute in attributes)
            {
                if (attribute == null) continue;
                if (attribute.Step == step) return step;
            }

            return null;
        }
    }

    public void CompleteStep()
    {
        if (CurrentStep == null) return; // already completed
        // The step is copied before the request so the callback reports the step that was sent.
        uint currentStep = CurrentStep.Value; // can't use in lambda :(

        // Send request.
        JSONObject data = JSONObject.obj;
        data.AddField("tutorialStep", currentStep);
        NetworkManager.WriteHTTP("user.completeTutorial", data, new Callback<NetworkException, JSONObject>((ex, response)=>
        {
            if (ex != null)
            {
                CrittercismManager.LeaveBreadcrumb("UID " + User.Me.Uid + " failed to complete tutorial step " + currentStep);
                Debug.LogError("Failed to complete current tutorial step (" + currentStep + ")");
                OnStepNotCompleted(currentStep);
            }
            else
            {
                CrittercismManager.LeaveBreadcrumb("UID " + User.Me.Uid + " completed tutorial step " + currentStep);
                AnalyticsManager.LogEvent("TUTORIAL.STEP", new Dictionary<string, object>{{"step",currentStep}});
                OnStepCompleted(currentStep);
            }
        }));
    }

    /// <summary>
    /// Returns false and starts nothing when the user is at none of this class's steps.
    /// </summary>
    protected bool StartTutorial()
    {
        if (CurrentStep != null)
        {
            Debug.Log(this.GetType().Name + " starting tutorial step " + CurrentStep.Value);
            OnStartTutorial(CurrentStep.Value);
            return true;
        }
        return false;
    }

    protected abstract void OnStartTutorial(uint step);
    protected abstract void OnStepCompleted(uint step);

    protected virtual void OnStepNotCompleted(uint step)
    {
        ForceCompleteTutorial();
    }

    public static void ForceCompleteTutorial()
    {
        Debug.LogError("FORCE TUT");
        // The scene pop runs after both success and failure.
        NetworkManager.WriteHTTP("user.forceCompleteTutorial", new JSONObject(), new Callback<NetworkException, JSONObject>((ex, response)=>
        {
            if (ex != null)
                Debug.LogError("Failed to force complete tutorial.");
            else
                Debug.Log("Force complete tutorial.");

            Singleton<LevelTransitionManager>.Instance.PopScene("Lobby", showload:false, showfade:false);
        }));
    }

}
