/*
 * Runs one game session as a beat-driven coroutine that calls out a task, keeps it open for two
 * bars, and then scores it or ends the session. SessionRoutine steps a four-step beat counter,
 * each step lasting _beatSegmentDuration. On step 2 it judges the open task and draws the next one
 * through DefineNextTask, GetNextTask and MoveUp, while ProgressBarUpdate measures the reaction
 * time. Moves reach HandleResult either from PlayerController's Executed event or from the routine
 * polling ActiveTask. Both paths share _nextTask and _result, so a task is settled only while
 * _result is Waiting. A failure stops the routines and raises SessionFinished, then ShowResults
 * waits for a fresh touch before raising Done, and StartSession must be called again for the next
 * session.
 */
using System;
using System.Collections;
using Assets.Lornetia.Scripts.Data;
using Assets.Lornetia.Scripts.Sound;
using Assets.Lornetia.Scripts.Visual;
using Assets.Lornetia.Scripts.Visual.UI;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic
{
    public class GameMechanism : MonoBehaviour
    {
        [SerializeField]
        private PlayerController _playerController = null;

        [SerializeField]
        private DuckModel _duckModel = null;

        [SerializeField]
        private SpeedUpNotification _speedUpNotification = null;

        [SerializeField]
        private GameObject _uiBack = null;

        [SerializeField]
        private Progressbar _progressbar = null;

        [SerializeField]
        private SuccessEffect _successEffect = null;

        [SerializeField]
        private ParticleSystem _backgroundStarParticles = null;

        [SerializeField]
        private PlayerAssistance _playerAssistance = null;

        [SerializeField]
        private ScreenTouchAnimation _screenTouchAnimation = null;

        [SerializeField]
        private FailureFeedback _failureFeedback = null;

        /// <summary>
        /// Set by StartSession and read throughout the session for tempo, particle amounts and
        /// player assistance, so it must be assigned before SessionRoutine runs.
        /// </summary>
        private DifficultySetup _difficulty;
        private bool _twoPlayers;

        /// <summary>
        /// GetNextTask draws from this pool when the controller reports blow input, and from the
        /// list without Blow otherwise.
        /// </summary>
        private readonly PlayersTask[] _allTasks =
        {
            PlayersTask.SitUp, PlayersTask.LayDown, PlayersTask.ShakeIt, PlayersTask.Blow, PlayersTask.Touch
        };
        private readonly PlayersTask[] _allTasksWithoutBlow =
        {
            PlayersTask.SitUp, PlayersTask.LayDown, PlayersTask.ShakeIt, PlayersTask.Touch
        };

        /// <summary>
        /// Kept so HandleResult can stop the running routines; _progressCoroutine is null whenever
        /// no reaction time is being measured.
        /// </summary>
        private Coroutine _sessionCoroutine;
        private Coroutine _progressCoroutine;
        /// <summary>
        /// The task currently called out; Pass marks a rest phase in two-player mode during which
        /// moves are ignored.
        /// </summary>
        private PlayersTask _nextTask;
        /// <summary>
        /// Orientation captured when the task was drawn, shown on failure as the right orientation
        /// next to the player's wrong one.
        /// </summary>
        private DeviceOrientation _deviceOrientation;
        private PlayersTaskResult _result;

        private float _speedLevel;

        /// <summary>
        /// Counts step-2 beats; while it is -1 the next step 2 neither judges nor draws, which
        /// happens at session start and after a Pass sets it to -2.
        /// </summary>
        private int _phaseId;

        private enum PhaseAction
        {
            GiveTask,
            GetResponse
        }

        /// <summary>
        /// Number of non-pass tasks drawn since the last Pass; DefineNextTask uses it to raise the
        /// chance of a Pass.
        /// </summary>
        private int _withoutPassCounter;
        /// <summary>
        /// Successes at the current speed level, reset whenever the difficulty setup reports a
        /// speed-up.
        /// </summary>
        private int _numberOfSucceededTasks;

        /// <summary>
        /// Length of one beat step in seconds; a task phase lasts eight of them.
        /// </summary>
        private float _beatSegmentDuration;
        /// <summary>
        /// Elapsed and total time of the current task; their ratio drives both the progress bar and
        /// the reaction reward.
        /// </summary>
        private float _phaseTime;
        private float _phaseDuration;

        private ParticleSystem.EmissionModule _backgroundStarParticlesEmissionModule;

        /// <summary>
        /// Task order used for drawing, built on the first draw and rearranged by MoveUp; only the
        /// front half is ever drawn.
        /// </summary>
        private PlayersTaskCounter[] _taskCounters;

        /// <summary>
        /// The events start with empty handlers so they can be raised without null checks;
        /// RightReaction passes the solved task and the fraction of phase time left.
        /// </summary>
        public event Action<PlayersTask, float> RightReaction = (rightAction, progress) => { };
        public event Action SessionFinished = () => { };
        public event Action Done = () => { };

        /// <summary>
        /// Undefined only before the first task, Waiting while a task is open, Done or Failed once
        /// it is settled.
        /// </summary>
        private enum PlayersTaskResult
        {
            Done,
            Failed,
            Waiting,
            Undefined
        }

        /// <summary>
        /// Count is how far MoveUp pushes this task back on its next draw; it grows with each draw
        /// and returns to 0 when the task lands at the end.
        /// </summary>
        private class PlayersTaskCounter
        {
            public readonly PlayersTask Task;
            public int Count;

            public PlayersTaskCounter(PlayersTask task)
            {
                this.Task = task;
                this.Count = 0;
            }
        }

        /// <summary>
        /// Stores the setup and starts a new SessionRoutine; a routine that is already running is
        /// stopped only when cancelRunning is true.
        /// </summary>
        public void StartSession(DifficultySetup difficulty, bool twoPlayers, bool cancelRunning = false)
        {
            if (_sessionCoroutine != null && cancelRunning)
            {
                StopCoroutine(_sessionCoroutine);
                if (_progressCoroutine != null)
                {
                    StopCoroutine(_progressCoroutine);
                }
                _progressCoroutine = null;
            }

            _difficulty = difficulty;
            _twoPlayers = twoPlayers;

            _sessionCoroutine = StartCoroutine(SessionRoutine());
        }

        /// <summary>
        /// Starts with no distance-based star emission, which HandleResult raises per speed level
        /// and resets on failure, and routes the controller's move reports into this component.
        /// </summary>
        private void Awake()
        {
            _backgroundStarParticlesEmissionModule = _backgroundStarParticles.emission;
            _backgroundStarParticlesEmissionModule.rateOverDistanceMultiplier = 0.0f;

            _playerController.Executed += this.PlayerControllerOnExecuted;

            _uiBack.SetActive(false);
        }

        /// <summary>
        /// Applies the verdict already stored in _result, where rightAction is the called-out task
        /// and wrongAction is what the player did; Waiting, Undefined and a Done on a Pass change
        /// nothing.
        /// </summary>
        private void HandleResult(PlayersTask rightAction, PlayersTask wrongAction, bool timeUp = false)
        {
            if (_result == PlayersTaskResult.Failed)
            {
                var soundManager = SoundManager.Instance;
                // Read before Sleep so the results screen shows the orientation the player was in
                // when failing.
                var wrongOrientation = _playerController.Orientation;

                _playerController.Sleep();

                if (timeUp)
                {
                    _duckModel.TimeUp();
                    soundManager.Play(SoundManager.SoundEffectName.TimeUp);
                }
                else
                {
                    _duckModel.Fail();
                    soundManager.Play(SoundManager.SoundEffectName.Fail);
                }

                soundManager.FadeOutMainTheme();

                // When this runs from inside SessionRoutine, that routine ends with yield break
                // right after the call.
                StopCoroutine(_sessionCoroutine);
                _sessionCoroutine = null;
                if (_progressCoroutine != null)
                {
                    StopCoroutine(_progressCoroutine);
                }
                _progressCoroutine = null;
                GameScreenManager.Instance.Points = -1;

                SessionFinished();

                StartCoroutine(ShowResults(
                    rightAction, _deviceOrientation,
                    wrongAction, wrongOrientation,
                    timeUp));

                _backgroundStarParticlesEmissionModule.rateOverDistanceMultiplier = 0.0f;

                if (_difficulty.EnablePlayerAssistance)
                {
                    _playerAssistance.Hide();
                }

                // Tempo goes back to the difficulty's initial value, so the music no longer plays
                // at the sped-up rate.
                _beatSegmentDuration = _difficulty.InitialBeatSegmentDuration;
                soundManager.BeatSegmentDuration = _beatSegmentDuration;
            }
            else if (_result == PlayersTaskResult.Done && _nextTask != PlayersTask.Pass)
            {
                // Success path, taken only for a real task; a Done on a Pass is ignored.
                var soundManager = SoundManager.Instance;

                _playerController.Sleep();

                if (_progressCoroutine != null)
                {
                    StopCoroutine(_progressCoroutine);
                }
                _progressCoroutine = null;

                _duckModel.DidIt();
                _successEffect.Show();

                soundManager.Play(SoundManager.SoundEffectName.RandomLornetia);
                soundManager.Play(SoundManager.SoundEffectName.Success);

                _backgroundStarParticles.Emit(_difficulty.GetParticlesBurstCount(_speedLevel));

                _progressbar.Progress = 0f;

                // Faster reactions earn more: with an 8 s phase answered after 2 s, the reported
                // fraction is 1 - 2/8 = 0.75.
                RightReaction(rightAction, 1f - (_phaseTime / _phaseDuration));

                _numberOfSucceededTasks++;
                // _beatSegmentDuration changes only when the setup reports a speed-up, which then
                // hands SoundManager the new tempo and restarts the success count from zero.
                if (_difficulty.GetBeatSegmentDuration(_speedLevel, _numberOfSucceededTasks, ref _beatSegmentDuration))
                {
                    _speedLevel++;
                    _numberOfSucceededTasks = 0;
                    _speedUpNotification.Show();

                    _backgroundStarParticlesEmissionModule.rateOverDistanceMultiplier =
                        _difficulty.GetParticlesRate(_speedLevel);

                    soundManager.BeatSegmentDuration = _beatSegmentDuration;
                }

                if (_difficulty.EnablePlayerAssistance)
                {
                    _playerAssistance.Hide();
                }
            }
        }

        /// <summary>
        /// Waits half a second, then keeps the touch hint running until the player lifts every
        /// finger and touches again, or presses Escape; it then restores the menu state and raises
        /// Done.
        /// </summary>
        private IEnumerator ShowResults(PlayersTask rightAction, DeviceOrientation rightOrientation,
            PlayersTask wrongAction, DeviceOrientation wrongOrientation,
            bool timeUp)
        {
            Coroutine touchAnimationRoutine = null;
            yield return new WaitForSeconds(0.5f);

            _failureFeedback.Show(rightAction, rightOrientation, wrongAction, wrongOrientation);
            touchAnimationRoutine = StartCoroutine(ShowScreenTouchAnimation());
            _uiBack.SetActive(false);

            var done = false;
            // The finger that caused the failure may still be down, so first wait until no touch
            // remains; pressing Escape here sets done so the next wait passes at once.
            yield return new WaitUntil(() =>
            {
                return Input.touchCount == 0 || (done = Input.GetKeyDown(KeyCode.Escape));
            });

            yield return new WaitUntil(() => Input.touchCount > 0 || done || Input.GetKeyDown(KeyCode.Escape));

            SoundManager.Instance.Play(SoundManager.SoundEffectName.ButtonClick);
            SoundManager.Instance.FadeInMainTheme();

            _duckModel.Clear(true);

            StopCoroutine(touchAnimationRoutine);
            _screenTouchAnimation.gameObject.SetActive(false);
            _failureFeedback.Clear();
            Done();
        }

        /// <summary>
        /// Turns the touch hint on 2.5 s after start and keeps it on until ShowResults stops this
        /// routine and hides the hint.
        /// </summary>
        private IEnumerator ShowScreenTouchAnimation()
        {
            while (true)
            {
                yield return new WaitForSeconds(2.5f);

                _screenTouchAnimation.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Handles a move reported by the controller; it is ignored unless a non-pass task is
        /// waiting.
        /// </summary>
        private void PlayerControllerOnExecuted(PlayersTask playersTask)
        {
            if (_result != PlayersTaskResult.Waiting || _nextTask == PlayersTask.Pass)
            {
                return;
            }

            // in order to give a little break for the movement a bit filter is 
            // build for any to next or prev tasks
            if (playersTask == PlayersTask.SitUp || playersTask == PlayersTask.LayDown)
            {
                // A sit-up or lie-down report while Blow, ShakeIt or Touch is called out is
                // dropped instead of counting as a wrong move.
                if (_nextTask == PlayersTask.Blow ||
                    _nextTask == PlayersTask.ShakeIt ||
                    _nextTask == PlayersTask.Touch)
                {
                    return;
                }
            }

            // Any other report settles the task at once, as Done when it matches and Failed
            // otherwise.
            _result = playersTask == _nextTask ? PlayersTaskResult.Done : PlayersTaskResult.Failed;
        
            HandleResult(_nextTask, playersTask);
        }

        /// <summary>
        /// Each loop pass is one beat step, with counter running 0 to 3. From the start, the first
        /// step 2 only moves _phaseId from -1 to 0, and the next step 2 draws the first task and
        /// switches to GetResponse. On every second bar, step 1 switches back to GiveTask, so the
        /// following step 2 judges the open task. A task therefore stays open for two bars,
        /// matching _phaseDuration.
        /// </summary>
        private IEnumerator SessionRoutine()
        {
            var phaseAction = PhaseAction.GiveTask;
            var counter = 0; // round/beat indicator
            // Flips on every step 1 once phases run; only when it is 1 does step 1 close the
            // response window, which makes the window two bars long.
            var taskRequestCounter = 1;
            // Set when a task is given, so that the controller is cleared and woken one beat step
            // after the call-out rather than at once.
            var wakeUp = false;

            // init
            _nextTask = PlayersTask.Undefined;
            _deviceOrientation = DeviceOrientation.Undefined;
            _result = PlayersTaskResult.Undefined;

            _speedLevel = 0f;

            _phaseId = -1;
            _duckModel.Clear(true);

            _progressbar.Progress = 0f;

            _uiBack.SetActive(true);

            _withoutPassCounter = 0;
            _numberOfSucceededTasks = 0;

            _playerController.Sleep();

            // _nextTask was just set to Undefined, so this always passes false.
            _playerController.Clear(_nextTask == PlayersTask.SitUp || _nextTask == PlayersTask.LayDown);
            GameScreenManager.Instance.Points = -1;

            _beatSegmentDuration = _difficulty.InitialBeatSegmentDuration;
            SoundManager.Instance.BeatSegmentDuration = _beatSegmentDuration;

            while (true)
            {
                // At the start of steps 0 and 1 the routine polls ActiveTask, so a matching state
                // counts even when no Executed report arrives.
                if (_nextTask != PlayersTask.Pass && 
                    _result == PlayersTaskResult.Waiting && phaseAction == PhaseAction.GetResponse)
                {
                    if (counter == 0 || counter == 1)
                    {
                        if (_nextTask == _playerController.ActiveTask)
                        {
                            _result = PlayersTaskResult.Done;
                            HandleResult(_nextTask, _playerController.ActiveTask);
                        }
                    }
                }

                // round counter indication
                switch (counter)
                {
                    case 0:
                        yield return new WaitForSeconds(_beatSegmentDuration);
                        break;

                    case 1:
                        // Skipped while _phaseId is -1, that is before the first phase and during
                        // a Pass rest.
                        if (_phaseId > -1)
                        {
                            if (taskRequestCounter == 1 && phaseAction == PhaseAction.GetResponse)
                            {
                                phaseAction = PhaseAction.GiveTask;
                            }

                            taskRequestCounter = 1 - taskRequestCounter;
                        }

                        yield return new WaitForSeconds(_beatSegmentDuration);
                        break;

                    case 2:
                        if (_phaseId > -1)
                        {
                            // Still Waiting when the window closes means no decision came in time:
                            // a Pass or a matching ActiveTask counts as done, anything else is a
                            // time-up failure.
                            if (_result == PlayersTaskResult.Waiting && phaseAction == PhaseAction.GiveTask)
                            {
                                _result = _nextTask == PlayersTask.Pass || _nextTask == _playerController.ActiveTask ?
                                    PlayersTaskResult.Done : PlayersTaskResult.Failed;
                                HandleResult(_nextTask, _playerController.ActiveTask, _result == PlayersTaskResult.Failed);

                                if (_result == PlayersTaskResult.Failed)
                                {
                                    // HandleResult has already stopped the session and started the
                                    // results screen, so the routine ends here.
                                    yield break;
                                }
                            }

                            if (phaseAction == PhaseAction.GiveTask)
                            {
                                DefineNextTask();

                                _duckModel.PassDuration = _phaseDuration;
                                _duckModel.Task = _nextTask;

                                // A Pass shows a full bar and sets _phaseId to -2; the increment
                                // below makes it -1, so at least the next step 2 neither judges
                                // nor draws.
                                if (_nextTask == PlayersTask.Pass)
                                {
                                    _progressbar.Progress = 1f;
                                    GameScreenManager.Instance.Points = -1;

                                    _phaseId = -2;
                                    _duckModel.Task = PlayersTask.Pass;

                                    SoundManager.Instance.Play(SoundManager.SoundEffectName.Pass);
                                }

                                phaseAction = PhaseAction.GetResponse;
                                _result = PlayersTaskResult.Waiting;
                                wakeUp = true;

                                if (_difficulty.EnablePlayerAssistance)
                                {
                                    _playerAssistance.Show(_nextTask);
                                }
                            }
                        }
                        _phaseId++;

                        yield return new WaitForSeconds(_beatSegmentDuration);

                        // Clear is told whether the new task is a sit-up or lie-down before the
                        // controller starts reporting again.
                        if (wakeUp)
                        {
                            _playerController.Clear(_nextTask == PlayersTask.SitUp || _nextTask == PlayersTask.LayDown);
                            _playerController.WakeUp();
                            wakeUp = false;
                        }
                        break;

                    case 3:
                        yield return new WaitForSeconds(_beatSegmentDuration);
                        break;
                }

                counter++;
                if (counter == 4)
                {
                    counter = 0;
                }
            }
        }

        /// <summary>
        /// Runs every frame until the phase time is used up; for an 8 s phase after 2 s, progress
        /// is 0.25 and the points display shows 25. HandleResult stops it early on success or
        /// failure.
        /// </summary>
        private IEnumerator ProgressBarUpdate()
        {
            _phaseTime = 0f;
            while (_phaseTime < _phaseDuration)
            {
                _phaseTime += Time.deltaTime;
                // Clamped so the last frame shows exactly full progress and the loop ends.
                if (_phaseTime > _phaseDuration)
                {
                    _phaseTime = _phaseDuration;
                }

                var progress = _phaseTime / _phaseDuration;
                _progressbar.Progress = progress;
                GameScreenManager.Instance.Points = Mathf.FloorToInt(progress * 100);

                yield return new WaitForEndOfFrame();
            }
        }

        /// <summary>
        /// Draws the next task, resets the bar and sets the phase length; the reaction timer starts
        /// only for real tasks.
        /// </summary>
        private void DefineNextTask()
        {
            var isPassTask = false;
            // In two-player mode a Pass becomes possible after three tasks in a row.
            // Random.Range(0, 6 - n) excludes its upper bound, so n = 3 gives 1 in 3, n = 4 gives
            // 1 in 2, and n = 5 always yields a Pass.
            if (_twoPlayers && _withoutPassCounter > 2)
            {
                // probability to get pass to next phase
                isPassTask = UnityEngine.Random.Range(0, 6 - _withoutPassCounter) == 0;
                if (isPassTask)
                {
                    _withoutPassCounter = 0;
                    _nextTask = PlayersTask.Pass;
                }
            }

            if (!isPassTask)
            {
                // After a Blow the draw repeats until another task comes up, at most 20 times;
                // only the first draw reorders the counters, and the retries leave the order
                // alone.
                if (_nextTask != PlayersTask.Blow)
                {
                    _nextTask = GetNextTask();
                }
                else
                {
                    var assertCounter = 0;
                    var moveUp = true;
                    do
                    {
                        _nextTask = GetNextTask(moveUp);
                        moveUp = _nextTask != PlayersTask.Blow;
                        assertCounter++;
                    }
                    while (!moveUp && assertCounter < 20);
                }

                // Orientation at call-out time, later shown as the right orientation on failure.
                _deviceOrientation = _playerController.Orientation;
                _withoutPassCounter++;
            }

            // Eight beat steps, the same two bars SessionRoutine keeps a task open; 0.5 s steps
            // give a 4 s phase.
            _phaseDuration = _beatSegmentDuration * 4 * 2; // 4 beat segments / per one beat and because of 2 beat rhytmus magic
            _progressbar.Progress = 0f;
        
            if (!isPassTask)
            {
                _progressCoroutine = StartCoroutine(ProgressBarUpdate());
            }
        }

        /// <summary>
        /// Picks uniformly among the first ceil(n/2) entries, that is 3 of 5 tasks or 2 of 4, then
        /// pushes the pick back when moveUp is set. Blow support is checked only once, when the
        /// list is built.
        /// </summary>
        private PlayersTask GetNextTask(bool moveUp = true)
        {
            if (_taskCounters == null)
            {
                var activeTasks = _playerController.HasBlowInput ? _allTasks : _allTasksWithoutBlow;
                _taskCounters = new PlayersTaskCounter[activeTasks.Length];
                for (var idx = 0; idx < activeTasks.Length; idx++)
                {
                    _taskCounters[idx] = new PlayersTaskCounter(activeTasks[idx]);
                }
            }

            var top = Mathf.CeilToInt(_taskCounters.Length / 2f);
            var idx2get = UnityEngine.Random.Range(0, top);
            var taskToGet = _taskCounters[idx2get].Task;

            if (moveUp)
            {
                MoveUp(idx2get);
            }

            return taskToGet;
        }

        /// <summary>
        /// Moves the task at idx back by its grown Count and shifts the tasks in between one place
        /// forward. With 5 tasks, drawing idx 1 at Count 0 gives Count 1 and moves it to 2. Drawing
        /// idx 1 at Count 3 aims at 5, which is capped to 4 with Count reset to 0.
        /// </summary>
        private void MoveUp(int idx)
        {
            var taskCounter = _taskCounters[idx];
            taskCounter.Count++;

            var newIdx = idx + taskCounter.Count;
            if (newIdx >= _taskCounters.Length - 1)
            {
                newIdx = _taskCounters.Length - 1;
                taskCounter.Count = 0;
            }

            for (var idxF = idx; idxF < newIdx; idxF++)
            {
                _taskCounters[idxF] = _taskCounters[idxF + 1];
            }

            _taskCounters[newIdx] = taskCounter;
        }
    }
}
