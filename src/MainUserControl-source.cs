/*
 * Runs a real-time space combat game drawn as text inside one WPF control. A DispatcherTimer
 * drives every step, and its Tick handler picks the work from timerMode: a normal time unit, a
 * warp sub-step, a probe step or an explosion frame. The galaxy is an 8×8 grid of Sector counts.
 * Only the current sector is expanded into 10×10 cell positions for obstacles, a two-cell base and
 * numbered Klingons, and those arrays are rebuilt whenever the ship crosses a sector edge. Key
 * presses change heading, engines and settings or fire weapons, and most mode switches stop the
 * timer, set its interval, set timerMode and restart it. Every state change calls
 * InvalidateVisual, and OnRender redraws the whole screen in monospaced character cells; outcomes
 * are reported to owningWindow.
 */
namespace AnotherStarTrekGame
{
	using System;
	using System.Runtime.CompilerServices;


	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Ink;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using System.Windows.Threading;
	using System.IO;

	public partial class MainUserControl : UserControl
	{
		/// <summary>
		/// A cell inside the current 10×10 sector, 0..9 on each axis; X = -1 is used as a "none" or
		/// "removed" marker by several fields.
		/// </summary>
		private struct Position
		{
			public int X;

			public int Y;

			/// <summary>
			/// Converts the cell to pixels: each cell is 3 characters wide, starting 24 characters
			/// in, one row per cell below the top row. For example, X = 2, Y = 0 gives 5 + 30
			/// character widths across and 5 + 1 character height down.
			/// </summary>
			public Point UpperLeftCorner
			{
				get
				{
					return new Point(5.0 + charSize.Width * (double)(X * 3 + 24), 5.0 + charSize.Height * (double)(Y + 1));
				}
			}

			/// <summary>
			/// Writes X then Y on separate lines; Deserialize reads them back in the same order.
			/// </summary>
			public void Serialize(StreamWriter f)
			{
				f.WriteLine(X);
				f.WriteLine(Y);
			}

			public void Deserialize(StreamReader fs)
			{
				string text = fs.ReadLine();
				X = int.Parse(text);
				text = fs.ReadLine();
				Y = int.Parse(text);
			}
		}

		/// <summary>
		/// Per-sector summary held in the federation grid: counts only, not cell positions, which
		/// GenerateCurrentSector creates on entry.
		/// </summary>
		private struct Sector
		{
			public int klingons;

			public bool starbase;

			public int obstacles;

			/// <summary>
			/// Set when the sector is drawn in the zone of control, which makes it appear on the
			/// federation map.
			/// </summary>
			public bool discovered;

			/// <summary>
			/// Four lines in this order, matching Deserialize; bool.Parse accepts the
			/// "True"/"False" text that WriteLine produces.
			/// </summary>
			public void Serialize(StreamWriter f)
			{
				f.WriteLine(klingons);
				f.WriteLine(starbase);
				f.WriteLine(obstacles);
				f.WriteLine(discovered);
			}

			public void Deserialize(StreamReader fs)
			{
				string text = fs.ReadLine();
				klingons = int.Parse(text);
				text = fs.ReadLine();
				starbase = bool.Parse(text);
				text = fs.ReadLine();
				obstacles = int.Parse(text);
				text = fs.ReadLine();
				discovered = bool.Parse(text);
			}
		}

		private struct Klingon
		{
			public Position pos;

			/// <summary>
			/// Remaining Klingon shield strength; a phaser hit that drives it below zero starts the
			/// destruction animation.
			/// </summary>
			public int shields;
		}

		private enum EngineMode
		{
			Stopped,
			Impulse,
			Warp
		}

		/// <summary>
		/// Selects what each timer tick does in tickTimer_Tick; it also selects the timer interval
		/// that the mode switches set.
		/// </summary>
		private enum TimerMode
		{
			Normal,
			PhaserExplosion,
			ProbeFiring,
			ProbeExplosion,
			Warping,
			Deathsplosion
		}

		/// <summary>
		/// Six characters, so the base spans two 3-character cells, matching the two cells it
		/// occupies.
		/// </summary>
		private const string baseString = ">═┼┼═<";

		internal Random rnd = new Random();

		public MainWindow owningWindow;

		private string messageLine1;

		private string messageLine2;

		/// <summary>
		/// Number of time units a message stays on screen; NextMove clears both message lines when
		/// it counts down to zero.
		/// </summary>
		private int messageTimer;

		private int difficultyLevel;

		private int energy;

		private int timeUnitsRemaining;

		private int totalKlingonsRemaining;

		private int shields;

		private int phaserSetting;

		private int probes;

		private int energyConsumed;

		private int probesUsed;

		private EngineMode engineMode;

		private Position ship;

		/// <summary>
		/// One of the four arrow characters; it is drawn inside the ship glyph and
		/// PositionChangeWhenMoving turns it into a one-cell step.
		/// </summary>
		private char dir;

		private DispatcherTimer tickTimer = new DispatcherTimer();

		private TimerMode timerMode;

		private int explosionFrame;

		private int explodingKlingonNumber;

		/// <summary>
		/// Indexed [x, y] with 0-based indices, while sectorX and sectorY are 1-based, hence the "-
		/// 1" wherever the current sector is read.
		/// </summary>
		private Sector[,] federation = new Sector[8, 8];

		private int sectorX = 1;

		private int sectorY = 1;

		/// <summary>
		/// X = -1 means no probe is in flight; DrawCurrentSector relies on this during the base
		/// explosion.
		/// </summary>
		private Position firedProbe;

		private Position firedProbeDirection;

		/// <summary>
		/// Counts the ten warp sub-steps that make up one time unit.
		/// </summary>
		private int warpSubImpulse;

		private Position[] obstaclesInCurrentSector;

		/// <summary>
		/// Removed Klingons keep their slot with pos.X = -1, so the numbers shown on screen and
		/// typed as phaser keys stay fixed.
		/// </summary>
		private Klingon[] klingonsInCurrentSector;

		/// <summary>
		/// Left cell of the two-cell base; X = -1 when the current sector has no base.
		/// </summary>
		private Position starbase;

		/// <summary>
		/// Size of one Courier New character; all layout is measured in these cells.
		/// </summary>
		private static Size charSize;

		private WMPLib.WindowsMediaPlayer player = new WMPLib.WindowsMediaPlayer();

		public int DifficultyLevel => difficultyLevel;

		/// <summary>
		/// Score from energy economy, for example energyConsumed 500, probesUsed 4, energy 700,
		/// shields 100 and time 600 give 3000 - 500 - 60 + 700 + 100 + 600 = 3840.
		/// </summary>
		public int EfficiencyRating => 3000 - energyConsumed - probesUsed * 15 + energy + shields + timeUnitsRemaining;

		public MainUserControl()
		{
			InitializeComponent();
			messageLine1 = string.Empty;
			// Builds a banner of 28 arrows on each side of the title; it is shown until the first
			// message timeout clears it.
			for (int i = 0; i < 28; i++)
			{
				messageLine1 += "→";
			}
			messageLine1 += " Another Star-Trek Game ";
			for (int j = 0; j < 28; j++)
			{
				messageLine1 += "←";
			}
			messageLine2 = "        ☼ = Obstacle     <↑> = NCC 1701     +1+ = Klingon     >═┼┼═< = Base";
			messageTimer = 0;
			PlayAudioFile("CourageOpening.mid", blocking: false);
			tickTimer.Tick += tickTimer_Tick;
			// Courier New is monospaced, so measuring one "M" gives the cell size used by every
			// Draw method.
			FormattedText formattedText = new FormattedText("M", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			charSize = new Size(formattedText.Width, formattedText.Height);
			// No probe is in flight yet.
			firedProbe.X = -1;
		}

		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);
			// Once the base explosion reaches frame 22, only the flashing full-screen notice is
			// drawn.
			if (timerMode == TimerMode.Deathsplosion && explosionFrame >= 22)
			{
				DrawDeathsplosion(dc);
				return;
			}
			DrawStatusBlock(dc);
			DrawZoneOfControl(dc);
			DrawControls(dc);
			DrawDiscoveredFederationMap(dc);
			DrawCurrentSector(dc);
			DrawMessage(dc);
		}

		/// <summary>
		/// When Klingons are present and shields hold less than one eighth of energy plus shields,
		/// the two are pooled and re-split. For example, energy 900 and shields 0 give a pool of
		/// 900, shields 112 and energy 788.
		/// </summary>
		private void AutoShield()
		{
			if (KlingonsInCurrentSector > 0 && shields < (energy + shields) / 8)
			{
				energy += shields;
				shields = energy / 8;
				energy -= shields;
				messageLine2 = "Computer set the shields to " + shields + ".";
				messageTimer = 5;
			}
		}

		/// <summary>
		/// First, a random live Klingon may take a step, then a random live Klingon may fire. The
		/// chance of each rises with more Klingons in the sector and, for the step, with
		/// difficulty. At level 1 with two Klingons, the step check is Next(0, 10) &lt; 2, so 2 in
		/// 10, and the shot check is Next(0, 6) == 1, so 1 in 6.
		/// </summary>
		private void KlingonMoves()
		{
			if (rnd.Next(0, 14 - KlingonsInCurrentSector - difficultyLevel * 2) < 2)
			{
				int num;
				// Retries until it finds a slot whose pos.X is not -1. A live slot exists because
				// the caller checks the sector count, which RemoveKlingon keeps in step with
				// removals.
				do
				{
					num = rnd.Next(1, klingonsInCurrentSector.Length + 1);
				}
				while (klingonsInCurrentSector[num - 1].pos.X < 0);
				int num2 = 0;
				Position pos = klingonsInCurrentSector[num - 1].pos;
				// Random steps accumulate from the last tried cell rather than restarting. A
				// Klingon blocked at first can therefore end up several cells away, and after 10
				// tries it may stay put.
				do
				{
					switch (rnd.Next(1, 5))
					{
					case 1:
						pos.X--;
						break;
					case 2:
						pos.X++;
						break;
					case 3:
						pos.Y--;
						break;
					case 4:
						pos.Y++;
						break;
					}
					num2++;
				}
				while (num2 < 10 && (pos.X < 0 || pos.X > 9 || pos.Y < 0 || pos.Y > 9 || PositionOccupied(pos)));
				// The walk can end after 10 tries on a bad cell, so the result is checked again
				// before it is applied.
				if (pos.X >= 0 && pos.X <= 9 && pos.Y >= 0 && pos.Y <= 9 && !PositionOccupied(pos))
				{
					klingonsInCurrentSector[num - 1].pos = pos;
				}
			}
			// No shots are fired while the ship is at warp.
			if (engineMode != EngineMode.Warp && rnd.Next(0, 8 - KlingonsInCurrentSector) == 1)
			{
				int num3;
				do
				{
					num3 = rnd.Next(1, klingonsInCurrentSector.Length + 1);
				}
				while (klingonsInCurrentSector[num3 - 1].pos.X < 0);
				// Damage is 17 scaled by 5 / distance: 17 at distance 5, 85 when adjacent, 12 at
				// distance 7.
				int num4 = (int)(DistanceFactor(num3) * 17.0);
				shields -= num4;
				// Shields below zero skip the countdown: frame 21 makes the next tick reach frame
				// 22, the full-screen notice and music.
				if (shields < 0)
				{
					timerMode = TimerMode.Deathsplosion;
					explosionFrame = 21;
					tickTimer.Start();
				}
				messageLine2 = "*** " + num4 + " point disruptor bolt hit on Enterprise ***";
				if (messageTimer < 3)
				{
					messageTimer = 3;
				}
				Console.Beep(800, 70);
				InvalidateVisual();
			}
		}

		/// <summary>
		/// Advances the ship one cell along its heading, crossing into the neighbouring sector,
		/// stopping at the galaxy edge, or stopping on a collision, then charges energy for the
		/// move. subimpulse is the warp sub-step index and only matters at warp.
		/// </summary>
		private void MoveOnePosition(int subimpulse = 0)
		{
			Position positionChangeWhenMoving = PositionChangeWhenMoving;
			if (ship.X + positionChangeWhenMoving.X < 0 || ship.X + positionChangeWhenMoving.X > 9 || ship.Y + positionChangeWhenMoving.Y < 0 || ship.Y + positionChangeWhenMoving.Y > 9)
			{
				// sectorX and sectorY are 1-based, so the galaxy runs 1..8 on each axis.
				if (sectorX + positionChangeWhenMoving.X < 1 || sectorX + positionChangeWhenMoving.X > 8 || sectorY + positionChangeWhenMoving.Y < 1 || sectorY + positionChangeWhenMoving.Y > 8)
				{
					// Leaving warp puts the timer back on full time units.
					if (engineMode == EngineMode.Warp)
					{
						tickTimer.Stop();
						tickTimer.Interval = TimeUnitDuration;
						timerMode = TimerMode.Normal;
						tickTimer.Start();
					}
					engineMode = EngineMode.Stopped;
					messageLine1 = "That's the edge of the Federation!";
					messageTimer = 5;
				}
				else
				{
					// Wraps to the opposite side of the new sector. Moving right from X = 9 sets X
					// to 0 and sectorX to one more.
					ship.X -= positionChangeWhenMoving.X * 9;
					ship.Y -= positionChangeWhenMoving.Y * 9;
					sectorX += positionChangeWhenMoving.X;
					sectorY += positionChangeWhenMoving.Y;
					// The new sector's obstacles, base and Klingons are placed at random; ship is
					// already updated, so nothing is placed on it.
					GenerateCurrentSector();
				}
			}
			else
			{
				Position p = new Position
				{
					X = ship.X + positionChangeWhenMoving.X,
					Y = ship.Y + positionChangeWhenMoving.Y
				};
				if (PositionOccupied(p))
				{
					if (engineMode == EngineMode.Warp)
					{
						messageLine1 = "Warp drive shut down.  You just crashed!";
						tickTimer.Stop();
						tickTimer.Interval = TimeUnitDuration;
						timerMode = TimerMode.Normal;
						tickTimer.Start();
					}
					else
					{
						messageLine1 = "Impulse drive shut down.  ";
						// Running into either base cell under impulse docks the ship. The energy
						// used since the last refill is added to energyConsumed, then energy and
						// probes are restored. For example, energy 400 and shields 100 add 500.
						if (starbase.X >= 0 && (starbase.X == p.X || starbase.X + 1 == p.X) && starbase.Y == p.Y)
						{
							messageLine1 += "Shields dropped.  Enterprise recharged.";
							energyConsumed += 1000 - energy - shields;
							shields = 0;
							energy = 1000;
							probes = 10;
							// Shields were just dropped to zero, so this raises them again if
							// Klingons are present.
							AutoShield();
						}
						else
						{
							messageLine1 += "You just crashed!";
						}
					}
					engineMode = EngineMode.Stopped;
					messageTimer = 5;
				}
				else
				{
					ship = p;
				}
			}
			// Impulse spends 1 energy on three time units out of four (timeUnitsRemaining % 4 !=
			// 0).
			if (engineMode == EngineMode.Warp || (engineMode == EngineMode.Impulse && timeUnitsRemaining % 4 != 0))
			{
				energy--;
			}
			// Warp spends 1 per sub-step plus 1 more on sub-steps 0, 3, 6 and 9, so 14 per time
			// unit.
			if (engineMode == EngineMode.Warp && subimpulse % 3 == 0)
			{
				energy--;
			}
			if (energy < 0)
			{
				tickTimer.Stop();
				owningWindow.OutOfEnergy();
			}
			InvalidateVisual();
		}

		/// <summary>
		/// One time unit: impulse movement, Klingon actions, clock and message countdown. At warp
		/// it runs once per ten sub-steps, and MoveOnePosition is not called here because warp
		/// movement happens in NextWarpMove.
		/// </summary>
		private void NextMove()
		{
			if (engineMode == EngineMode.Impulse)
			{
				MoveOnePosition();
			}
			if (KlingonsInCurrentSector > 0)
			{
				KlingonMoves();
			}
			timeUnitsRemaining--;
			if (timeUnitsRemaining == 0)
			{
				tickTimer.Stop();
				owningWindow.OutOfTime();
			}
			if (messageTimer > 0)
			{
				messageTimer--;
				if (messageTimer == 0)
				{
					messageLine1 = string.Empty;
					messageLine2 = string.Empty;
				}
			}
			InvalidateVisual();
		}

		/// <summary>
		/// At warp the timer runs ten times faster (105 - 15·level ms against 1050 - 150·level ms,
		/// so 90 against 900 at level 1). Ten sub-steps therefore make one time unit.
		/// </summary>
		private void NextWarpMove()
		{
			MoveOnePosition(warpSubImpulse);
			warpSubImpulse++;
			if (warpSubImpulse == 10)
			{
				warpSubImpulse = 0;
				NextMove();
			}
		}

		/// <summary>
		/// Phaser kill animation at 80 ms per frame over 18 frames: odd frames beep at 900 Hz and
		/// show a solid block, even frames up to 8 beep at 950 Hz, and later even frames show
		/// "BAM".
		/// </summary>
		private void NextPhaserExplosionFrame()
		{
			explosionFrame++;
			if (explosionFrame % 2 == 1)
			{
				Console.Beep(900, 70);
			}
			else if (explosionFrame <= 8)
			{
				Console.Beep(950, 70);
			}
			// The Klingon is removed only after the animation, so it stays drawable while it
			// explodes.
			if (explosionFrame == 18)
			{
				explosionFrame = 0;
				tickTimer.Stop();
				tickTimer.Interval = TimeUnitDuration;
				tickTimer.Start();
				timerMode = TimerMode.Normal;
				messageLine1 = "*** Klingon bites the dust. ***";
				messageTimer = 5;
				RemoveKlingon(explodingKlingonNumber);
			}
			InvalidateVisual();
		}

		/// <summary>
		/// Moves the probe one cell per 60 ms tick along the heading it was fired with. It ends on
		/// leaving the sector or hitting an obstacle; it sets off the base explosion on hitting the
		/// base, and it kills the first Klingon it reaches regardless of that Klingon's shields.
		/// </summary>
		private void NextProbeMove()
		{
			firedProbe.X += firedProbeDirection.X;
			firedProbe.Y += firedProbeDirection.Y;
			if (firedProbe.X < 0 || firedProbe.X > 9 || firedProbe.Y < 0 || firedProbe.Y > 9)
			{
				messageLine1 = "Probe missed.";
				messageTimer = 5;
				tickTimer.Stop();
				tickTimer.Interval = TimeUnitDuration;
				timerMode = TimerMode.Normal;
				firedProbe.X = -1;
				tickTimer.Start();
			}
			else
			{
				bool flag = false;
				Position[] array = obstaclesInCurrentSector;
				foreach (Position position in array)
				{
					if (position.X == firedProbe.X && position.Y == firedProbe.Y)
					{
						flag = true;
						break;
					}
				}
				if (flag)
				{
					messageLine1 = "Probe intercepted by obstacle.";
					messageTimer = 5;
					tickTimer.Stop();
					tickTimer.Interval = TimeUnitDuration;
					timerMode = TimerMode.Normal;
					firedProbe.X = -1;
					tickTimer.Start();
				}
				else
				{
					if (starbase.X > -1 && (starbase.X == firedProbe.X || starbase.X + 1 == firedProbe.X) && starbase.Y == firedProbe.Y)
					{
						messageLine1 = "You shot at your own base!";
						messageTimer = 5;
						tickTimer.Stop();
						// Two seconds before the first base-explosion frame, which sets the
						// warning message.
						tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 2000);
						timerMode = TimerMode.Deathsplosion;
						explosionFrame = 0;
						tickTimer.Start();
					}
					else
					{
						int num = 0;
						for (int j = 0; j < klingonsInCurrentSector.Length; j++)
						{
							if (klingonsInCurrentSector[j].pos.X == firedProbe.X && klingonsInCurrentSector[j].pos.Y == firedProbe.Y)
							{
								// Stored 1-based, so 0 means no Klingon on this cell and the probe
								// keeps flying.
								num = j + 1;
								break;
							}
						}
						if (num > 0)
						{
							tickTimer.Stop();
							tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 80);
							timerMode = TimerMode.ProbeExplosion;
							explodingKlingonNumber = num;
							tickTimer.Start();
						}
					}
				}
			}
			InvalidateVisual();
		}

		/// <summary>
		/// Three frames at 80 ms: a block with a high beep, "POW" with a low beep, then removal.
		/// </summary>
		private void NextProbeExplosionFrame()
		{
			explosionFrame++;
			if (explosionFrame == 1)
			{
				Console.Beep(1450, 70);
			}
			else if (explosionFrame == 2)
			{
				Console.Beep(725, 70);
			}
			else if (explosionFrame >= 3)
			{
				explosionFrame = 0;
				tickTimer.Stop();
				tickTimer.Interval = TimeUnitDuration;
				tickTimer.Start();
				timerMode = TimerMode.Normal;
				firedProbe.X = -1;
				messageLine1 = "*** Klingon destroyed ***";
				messageTimer = 5;
				RemoveKlingon(explodingKlingonNumber);
			}
			InvalidateVisual();
		}

		/// <summary>
		/// Frames 2..21 speed up and rise in pitch: frame 2 waits 285 ms and beeps at 600 Hz, frame
		/// 21 waits 38 ms and beeps at 885 Hz. From frame 22 on, frames tick every 150 ms, and
		/// OnRender alternates the screen colours by frame parity.
		/// </summary>
		private void NextDeathsplosionFrame()
		{
			explosionFrame++;
			if (explosionFrame == 1)
			{
				messageLine2 = "The base didn't like that!!";
			}
			else if (explosionFrame < 22)
			{
				tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 25 + 13 * (22 - explosionFrame));
				Console.Beep(900 - 15 * (22 - explosionFrame), 35);
			}
			else if (explosionFrame == 22)
			{
				tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 150);
				PlayAudioFile("Deathsplosion.mid", false);
			}
			InvalidateVisual();
		}

		/// <summary>
		/// klingonNumber is 1-based. The slot is marked removed rather than deleted so the other
		/// Klingons keep their numbers, and the sector and galaxy counts are both decremented.
		/// </summary>
		private void RemoveKlingon(int klingonNumber)
		{
			klingonsInCurrentSector[klingonNumber - 1].pos.X = -1;
			federation[sectorX - 1, sectorY - 1].klingons--;
			totalKlingonsRemaining--;
			if (totalKlingonsRemaining == 0)
			{
				tickTimer.Stop();
				owningWindow.Victorious();
			}
		}

		private void tickTimer_Tick(object source, EventArgs e)
		{
			switch (timerMode)
			{
			case TimerMode.Normal:
				NextMove();
				break;
			case TimerMode.PhaserExplosion:
				NextPhaserExplosionFrame();
				break;
			case TimerMode.ProbeFiring:
				NextProbeMove();
				break;
			case TimerMode.ProbeExplosion:
				NextProbeExplosionFrame();
				break;
			case TimerMode.Warping:
				NextWarpMove();
				break;
			case TimerMode.Deathsplosion:
				NextDeathsplosionFrame();
				break;
			}
		}

		/// <summary>
		/// level scales everything. At level 1: 1200 time units, 35 klingons, 3 starbases,
		/// obstacles 0..6 per sector.
		/// </summary>
		internal void InitializeNewGame(int level)
		{
			difficultyLevel = level;
			dir = '↑';
			energy = 1000;
			timeUnitsRemaining = 1525 - difficultyLevel * 325;
			totalKlingonsRemaining = 25 + difficultyLevel * 10;
			for (int i = 0; i < 8; i++)
			{
				for (int j = 0; j < 8; j++)
				{
					// Next's upper bound is exclusive, so obstacles range from 0 to 5 + level.
					federation[i, j].obstacles = rnd.Next(0, 6 + difficultyLevel);
					federation[i, j].discovered = false;
				}
			}
			// Retries occupied sectors, so each base lands in a different sector.
			for (int num = 0; num < 4 - difficultyLevel; num++)
			{
				int num2;
				int num3;
				do
				{
					num2 = rnd.Next(0, 8);
					num3 = rnd.Next(0, 8);
				}
				while (federation[num2, num3].starbase);
				federation[num2, num3].starbase = true;
			}
			for (int k = 0; k < totalKlingonsRemaining; k++)
			{
				int num4;
				int num5;
				do
				{
					num4 = rnd.Next(0, 8);
					num5 = rnd.Next(0, 8);
				}
				while (federation[num4, num5].klingons > difficultyLevel);
				federation[num4, num5].klingons++;
			}
			ship.X = rnd.Next(0, 10);
			ship.Y = rnd.Next(0, 10);
			int num6;
			int num7;
			do
			{
				num6 = rnd.Next(0, 8);
				num7 = rnd.Next(0, 8);
			}
			while (difficultyLevel == 1 && federation[num6, num7].klingons > 0);
			sectorX = num6 + 1;
			sectorY = num7 + 1;
			shields = 0;
			phaserSetting = 17;
			probes = 10;
			engineMode = EngineMode.Stopped;
		}

		/// <summary>
		/// Length of one time unit: 900 ms at level 1, 150 ms shorter per level.
		/// </summary>
		private TimeSpan TimeUnitDuration => new TimeSpan(0, 0, 0, 0, 1050 - difficultyLevel * 150);

		/// <summary>
		/// Builds the current sector's cell layout from federation and starts normal ticking. The
		/// ship, sector and federation must already be set by InitializeNewGame or LoadGame.
		/// </summary>
		internal void Start()
		{
			PlayAudioFile("DiveIn.mid", blocking: false);
			GenerateCurrentSector();
			tickTimer.Interval = TimeUnitDuration;
			tickTimer.Start();
		}

		/// <summary>
		/// Any playback error is swallowed, so sound never interrupts the game. With blocking set,
		/// it polls every 50 ms until the player reports stopped or 5 seconds pass, and it returns
		/// at once if the state is Ready after play is called.
		/// </summary>
		public void PlayAudioFile(string filename, bool blocking)
		{
			try
			{
				player.controls.stop();
				player.URL = filename;
				player.controls.play();


				if (blocking)
				{
					WMPLib.WMPPlayState state = player.playState;
					if (state==WMPLib.WMPPlayState.wmppsReady)
					{
						return;
					}
					DateTime startTime = DateTime.Now;
					while ((state = player.playState) != WMPLib.WMPPlayState.wmppsStopped 
						&& (DateTime.Now-startTime).TotalSeconds < 5)
					{
						System.Threading.Thread.Sleep(50);
					}
				}
			}
			catch
			{
			}
		}

		private int KlingonsInCurrentSector => federation[sectorX - 1, sectorY - 1].klingons;

		/// <summary>
		/// Maps the heading arrow to a one-cell step, for example '→' gives (1, 0) and '↑' gives
		/// (0, -1), since Y grows downward.
		/// </summary>
		private Position PositionChangeWhenMoving
		{
			get
			{
				Position result = default(Position);
				result.X = 0;
				result.Y = 0;
				switch (dir)
				{
				case '←':
					result.X = -1;
					break;
				case '↑':
					result.Y = -1;
					break;
				case '→':
					result.X = 1;
					break;
				case '↓':
					result.Y = 1;
					break;
				}
				return result;
			}
		}

		/// <summary>
		/// Treats the ship, obstacles, both base cells and any Klingon slot as blocking. Removed
		/// Klingons sit at X = -1 and never match a cell in range. The null checks matter while
		/// GenerateCurrentSector is still building the arrays.
		/// </summary>
		private bool PositionOccupied(Position p)
		{
			if (ship.X == p.X && ship.Y == p.Y)
			{
				return true;
			}
			if (obstaclesInCurrentSector != null)
			{
				Position[] array = obstaclesInCurrentSector;
				foreach (Position position in array)
				{
					if (position.X == p.X && position.Y == p.Y)
					{
						return true;
					}
				}
			}
			if (starbase.X >= 0 && (starbase.X == p.X || starbase.X + 1 == p.X) && starbase.Y == p.Y)
			{
				return true;
			}
			if (klingonsInCurrentSector != null)
			{
				Klingon[] array2 = klingonsInCurrentSector;
				foreach (Klingon klingon in array2)
				{
					if (klingon.pos.X == p.X && klingon.pos.Y == p.Y)
					{
						return true;
					}
				}
			}
			return false;
		}

		private void GenerateCurrentSector()
		{
			// The old sector's arrays and base are cleared first so they do not block placement in
			// the new one.
			klingonsInCurrentSector = null;
			obstaclesInCurrentSector = null;
			starbase.X = -1;
			obstaclesInCurrentSector = new Position[federation[sectorX - 1, sectorY - 1].obstacles];
			for (int i = 0; i < federation[sectorX - 1, sectorY - 1].obstacles; i++)
			{
				Position p;
				do
				{
					p.X = rnd.Next(0, 10);
					p.Y = rnd.Next(0, 10);
				}
				while (PositionOccupied(p));
				obstaclesInCurrentSector[i] = p;
			}
			if (federation[sectorX - 1, sectorY - 1].starbase)
			{
				Position p2;
				Position p3;
				do
				{
					// The left base cell is limited to columns 0..8 so the right cell, one column
					// over, stays inside the sector; both cells must be free.
					p2.X = rnd.Next(0, 9);
					p2.Y = rnd.Next(0, 10);
					p3.X = p2.X + 1;
					p3.Y = p2.Y;
				}
				while (PositionOccupied(p2) || PositionOccupied(p3));
				starbase = p2;
			}
			klingonsInCurrentSector = new Klingon[federation[sectorX - 1, sectorY - 1].klingons];
			for (int j = 0; j < federation[sectorX - 1, sectorY - 1].klingons; j++)
			{
				Position p4;
				do
				{
					p4.X = rnd.Next(0, 10);
					p4.Y = rnd.Next(0, 10);
				}
				while (PositionOccupied(p4));
				klingonsInCurrentSector[j].pos = p4;
				// Klingon shields are 35 + 0..12 + 16·level, so 51 to 63 at level 1.
				klingonsInCurrentSector[j].shields = 35 + rnd.Next(0, 13) + difficultyLevel * 16;
			}
			AutoShield();
		}

		/// <summary>
		/// RED when Klingons are in the sector, blinking bold on odd time units. Otherwise it is
		/// yellow below 125 energy and green above that. Each word is padded to six characters so
		/// the layout does not shift.
		/// </summary>
		private FormattedText GetConditionText()
		{
			if (KlingonsInCurrentSector > 0)
			{
				FormattedText formattedText = new FormattedText(" RED  ", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Red);
				if (timeUnitsRemaining % 2 > 0)
				{
					formattedText.SetFontWeight(FontWeights.ExtraBold);
				}
				return formattedText;
			}
			if (energy < 125)
			{
				return new FormattedText("yellow", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.DarkGoldenrod);
			}
			return new FormattedText("green ", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Green);
		}

		private void DrawDeathsplosion(DrawingContext dc)
		{
			dc.DrawRectangle((explosionFrame % 2 == 0) ? Brushes.Yellow : Brushes.DarkRed, null, new Rect(0.0, 0.0, base.ActualWidth, base.ActualHeight));
			FormattedText formattedText = new FormattedText("ENTERPRISE DESTROYED", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Verdana bold"), 20.0, (explosionFrame % 2 == 0) ? Brushes.Black : Brushes.White);
			dc.DrawText(formattedText, new Point((base.ActualWidth - formattedText.Width) / 2.0, (base.ActualHeight - formattedText.Height) / 2.0));
		}

		private void DrawStatusBlock(DrawingContext dc)
		{
			double num = 5.0;
			double num2 = 5.0;
			FormattedText formattedText = new FormattedText("Condition ", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num2 += charSize.Width * 10.0;
			formattedText = GetConditionText();
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			num2 = 5.0;
			formattedText = new FormattedText("Energy: " + energy, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			string text = "Shields: ";
			text = ((shields != 0) ? (text + shields) : (text + "*DOWN*"));
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			formattedText = new FormattedText("Sector: " + sectorX + " - " + sectorY, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			string text2 = "Probes: ";
			text2 = ((probes != 0) ? (text2 + probes) : (text2 + "NONE"));
			formattedText = new FormattedText(text2, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			formattedText = new FormattedText("Phasers: " + phaserSetting, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			formattedText = new FormattedText("Klingons: " + totalKlingonsRemaining, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			formattedText = new FormattedText("Time left: " + timeUnitsRemaining, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height;
			formattedText = new FormattedText("Zone of Control", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
		}

		/// <summary>
		/// Three characters: Klingon count or blank, then "1" for a base, "0" for no base when
		/// Klingons are present, else blank, then the obstacle count. For example, 2 Klingons, a
		/// base and 4 obstacles give "214", and an empty sector with 3 obstacles gives "  3".
		/// </summary>
		private static string SectorToDigitString(Sector s)
		{
			string text = string.Empty;
			if (s.klingons == 0)
			{
				text += " ";
			}
			else
			{
				text += s.klingons;
			}
			if (s.starbase)
			{
				text += "1";
			}
			else if (s.klingons > 0)
			{
				text += "0";
			}
			else
			{
				text += " ";
			}
			return text + s.obstacles;
		}

		/// <summary>
		/// Shows the 3×3 block of sectors around the current one. Because sectorX is 1-based, i
		/// runs over the 0-based indices of the neighbours, and cells off the galaxy show "###".
		/// Drawing a sector here is what marks it discovered.
		/// </summary>
		private void DrawZoneOfControl(DrawingContext dc)
		{
			for (int i = sectorX - 2; i <= sectorX; i++)
			{
				for (int j = sectorY - 2; j <= sectorY; j++)
				{
					string text;
					if (i < 0 || i > 7 || j < 0 || j > 7)
					{
						text = "###";
					}
					else
					{
						text = SectorToDigitString(federation[i, j]);
						federation[i, j].discovered = true;
					}
					FormattedText formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
					dc.DrawText(formattedText, new Point(5.0 + charSize.Width * (double)((i - sectorX + 2) * 4 + 1), 5.0 + charSize.Height * (double)(j - sectorY + 11)));
				}
			}
			dc.DrawLine(new Pen(Brushes.Black, 1.0), new Point(5.0 + charSize.Width, 4.0 + charSize.Height * 10.0), new Point(5.0 + charSize.Width * 12.0, 4.0 + charSize.Height * 10.0));
			dc.DrawLine(new Pen(Brushes.Black, 1.0), new Point(5.0 + charSize.Width, 4.0 + charSize.Height * 11.0), new Point(5.0 + charSize.Width * 12.0, 4.0 + charSize.Height * 11.0));
			dc.DrawLine(new Pen(Brushes.Black, 1.0), new Point(5.0 + charSize.Width * 4.5, 4.0 + charSize.Height * 9.0), new Point(5.0 + charSize.Width * 4.5, 4.0 + charSize.Height * 12.0));
			dc.DrawLine(new Pen(Brushes.Black, 1.0), new Point(5.0 + charSize.Width * 8.5, 4.0 + charSize.Height * 9.0), new Point(5.0 + charSize.Width * 8.5, 4.0 + charSize.Height * 12.0));
		}

		private void DrawControls(DrawingContext dc)
		{
			double num = 5.0;
			double num2 = 5.0 + charSize.Width * 64.0;
			FormattedText formattedText = new FormattedText("Controls:", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			formattedText.SetTextDecorations(TextDecorations.Underline);
			dc.DrawText(formattedText, new Point(num2 + charSize.Width, num));
			num += charSize.Height;
			string text = "A-abort game\nE-engine stop\nG-game save";
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height * 3.0;
			text = "I";
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, (engineMode == EngineMode.Impulse) ? Brushes.White : Brushes.Black);
			if (engineMode == EngineMode.Impulse)
			{
				dc.DrawRectangle(Brushes.DarkBlue, null, new Rect(num2, num, formattedText.Width, formattedText.Height));
			}
			dc.DrawText(formattedText, new Point(num2, num));
			text = "-impulse engine";
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2 + charSize.Width, num));
			num += charSize.Height;
			text = "P-phaser set\nS-shield set";
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
			num += charSize.Height * 2.0;
			text = "W";
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, (engineMode == EngineMode.Warp) ? Brushes.White : Brushes.Black);
			if (engineMode == EngineMode.Warp)
			{
				dc.DrawRectangle(Brushes.DarkBlue, null, new Rect(num2, num, formattedText.Width, formattedText.Height));
			}
			dc.DrawText(formattedText, new Point(num2, num));
			text = "-warp drive";
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2 + charSize.Width, num));
			num += charSize.Height;
			// The phaser and turn hints rotate with the clock: timeUnitsRemaining % 4 picks the
			// digit 1..4 and one of the four consecutive arrow characters starting at '←'.
			text = "_-launch probe\n" + (timeUnitsRemaining % 4 + 1) + "-fire phaser\n";
			text += (char)('←' + timeUnitsRemaining % 4);
			text += "-turn ship";
			formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(num2, num));
		}

		private void DrawMessage(DrawingContext dc)
		{
			FormattedText formattedText = new FormattedText(messageLine1, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(5.0, 5.0 + charSize.Height * 13.0));
			formattedText = new FormattedText(messageLine2, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(5.0, 5.0 + charSize.Height * 14.0));
		}

		/// <summary>
		/// Draws the 8×8 map with six-character columns starting 16 characters in. Only discovered
		/// sectors show their digits, and the current sector is drawn in blue.
		/// </summary>
		private void DrawDiscoveredFederationMap(DrawingContext dc)
		{
			FormattedText formattedText = new FormattedText("1 -   2 -   3 -   4 -   5 -   6 -   7 -   8 -", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
			dc.DrawText(formattedText, new Point(5.0 + charSize.Width * 16.0, 5.0 + charSize.Height * 16.0));
			for (int i = 0; i < 8; i++)
			{
				double num = 5.0 + charSize.Height * (double)(17 + i);
				formattedText = new FormattedText((i + 1).ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.Black);
				dc.DrawText(formattedText, new Point(5.0 + charSize.Width * 12.0, num));
				dc.DrawText(formattedText, new Point(5.0 + charSize.Width * 64.0, num));
				for (int j = 0; j < 8; j++)
				{
					// federation is indexed [x, y], so the inner loop j walks across a row.
					if (federation[j, i].discovered)
					{
						double x = 5.0 + charSize.Width * (double)(16 + j * 6);
						string text = SectorToDigitString(federation[j, i]);
						formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, (j == sectorX - 1 && i == sectorY - 1) ? Brushes.Blue : Brushes.Black);
						dc.DrawText(formattedText, new Point(x, num));
					}
				}
			}
			for (int k = 0; k <= 8; k++)
			{
				double num2 = 4.0 + charSize.Height * (double)(17 + k);
				dc.DrawLine(new Pen(Brushes.Gray, 1.0), new Point(5.0 + charSize.Width * 14.5, num2), new Point(5.0 + charSize.Width * 62.5, num2));
			}
			for (int l = 0; l <= 8; l++)
			{
				double num3 = 5.0 + charSize.Width * (14.5 + (double)l * 6.0);
				dc.DrawLine(new Pen(Brushes.Gray, 1.0), new Point(num3, 4.0 + charSize.Height * 17.0), new Point(num3, 4.0 + charSize.Height * 25.0));
			}
		}

		/// <summary>
		/// Draws each live Klingon as "+n+" with its 1-based number. The label is replaced by
		/// explosion frames when that Klingon is the one exploding.
		/// </summary>
		private void DrawKlingonsInCurrentSector(DrawingContext dc)
		{
			for (int i = 0; i < klingonsInCurrentSector.Length; i++)
			{
				if (klingonsInCurrentSector[i].pos.X >= 0)
				{
					string text = "+" + (i + 1) + "+";
					if (timerMode == TimerMode.PhaserExplosion && explodingKlingonNumber == i + 1)
					{
						if (explosionFrame % 2 == 1)
						{
							text = "███";
						}
						else if (explosionFrame > 8)
						{
							text = "BAM";
						}
					}
					else if (timerMode == TimerMode.ProbeExplosion && explodingKlingonNumber == i + 1)
					{
						if (explosionFrame == 1)
						{
							text = "███";
						}
						else if (explosionFrame == 2)
						{
							text = "POW";
						}
					}
					FormattedText formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.White);
					dc.DrawText(formattedText, klingonsInCurrentSector[i].pos.UpperLeftCorner);
				}
			}
		}

		/// <summary>
		/// Draws the black 32×11 character sector box, then ship, obstacles, base, Klingons and a
		/// probe trail over it, then the frame and the tick marks that line up with cell centres.
		/// </summary>
		private void DrawCurrentSector(DrawingContext dc)
		{
			dc.DrawRectangle(Brushes.Black, null, new Rect(5.0 + charSize.Width * 23.5, 5.0 + charSize.Height * 0.5, charSize.Width * 32.0, charSize.Height * 11.0));
			FormattedText formattedText = new FormattedText("<" + dir + ">", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.White);
			dc.DrawText(formattedText, ship.UpperLeftCorner);
			if (obstaclesInCurrentSector != null)
			{
				formattedText = new FormattedText(" ☼", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.White);
				Position[] array = obstaclesInCurrentSector;
				foreach (Position p in array)
				{
					dc.DrawText(formattedText, p.UpperLeftCorner);
				}
			}
			if (starbase.X >= 0)
			{
				formattedText = new FormattedText(">═┼┼═<", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.White);
				dc.DrawText(formattedText, starbase.UpperLeftCorner);
			}
			if (klingonsInCurrentSector != null)
			{
				DrawKlingonsInCurrentSector(dc);
			}
			// The trail is also drawn during the base-explosion countdown when a probe is still
			// set, so the shot that hit the base stays visible.
			if (timerMode == TimerMode.ProbeFiring || (timerMode == TimerMode.Deathsplosion && explosionFrame < 22 && firedProbe.X >= 0))
			{
				formattedText = new FormattedText(" +", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Courier New"), 16.0, Brushes.LightBlue);
				Position p2 = default(Position);
				p2.X = 0;
				p2.Y = 0;
				// A probe travels along one axis from the ship, so the step toward it is a single
				// unit on that axis; the trail is drawn cell by cell up to the probe.
				if (firedProbe.X < ship.X)
				{
					p2.X = -1;
				}
				else if (firedProbe.X > ship.X)
				{
					p2.X = 1;
				}
				else if (firedProbe.Y < ship.Y)
				{
					p2.Y = -1;
				}
				else
				{
					p2.Y = 1;
				}
				Position p3 = ship;
				while (p3.X != firedProbe.X || p3.Y != firedProbe.Y)
				{
					p3.X += p2.X;
					p3.Y += p2.Y;
					dc.DrawText(formattedText, p3.UpperLeftCorner);
				}
			}
			dc.DrawRectangle(Brushes.Transparent, new Pen(Brushes.DarkGray, 2.0), new Rect(5.0 + charSize.Width * 23.5, 5.0 + charSize.Height * 0.5, charSize.Width * 32.0, charSize.Height * 11.0));
			for (int j = 0; j < 10; j++)
			{
				double y = 5.0 + charSize.Height * (j + 1.4);
				dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(1.0 + charSize.Width * 24.0, y), new Point(4.0 + charSize.Width * 24.0, y));
				dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(charSize.Width * 56.0, y), new Point(charSize.Width * 56.0 - 3.0, y));
			}
			for (int k = 0; k < 10; k++)
			{
				// Each cell starts at column 24 + 3k, so 25.5 + 3k marks the middle of its three
				// characters.
				double x = 5.0 + charSize.Width * (k * 3 + 25.5);
				dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(x, 5.0 + charSize.Height * 0.5), new Point(x, 8.0 + charSize.Height * 0.5));
				dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(x, 5.0 + charSize.Height * 11.5), new Point(x, 2.0 + charSize.Height * 11.5));
			}
		}

		/// <summary>
		/// Writes one value per line in a fixed order that LoadGame reads back. The file holds the
		/// counters, heading, ship cell and all 64 sector summaries, but no cell positions for
		/// obstacles, the base or Klingons, and no Klingon shields.
		/// </summary>
		internal void SaveGame()
		{
			// No saving once the base explosion has started.
			if (timerMode == TimerMode.Deathsplosion)
			{
				return;
			}
			Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
			saveFileDialog.DefaultExt = ".sav";
			saveFileDialog.Filter = "Save files (.sav)|*.sav";
			bool? dialogResult = saveFileDialog.ShowDialog();
			if (!dialogResult.HasValue)
			{
				return;
			}
			if (!dialogResult.GetValueOrDefault() || dialogResult == null)
			{
				return;
			}
			string fileName = saveFileDialog.FileName;
			StreamWriter streamWriter;
			try
			{
				streamWriter = new StreamWriter(fileName);
			}
			catch (Exception ex)
			{
				messageLine1 = messageLine1 + "Error creating file \"" + fileName + "\":\n" + ex.Message + "\n";
				return;
			}
			streamWriter.WriteLine(totalKlingonsRemaining);
			streamWriter.WriteLine(timeUnitsRemaining);
			streamWriter.WriteLine(difficultyLevel);
			streamWriter.WriteLine(energy);
			streamWriter.WriteLine(shields);
			streamWriter.WriteLine(phaserSetting);
			streamWriter.WriteLine(probes);
			// The engine mode is stored as its integer value and cast back on load.
			streamWriter.WriteLine((int)engineMode);
			streamWriter.WriteLine(sectorX);
			streamWriter.WriteLine(sectorY);
			streamWriter.WriteLine(energyConsumed);
			streamWriter.WriteLine(probesUsed);
			streamWriter.WriteLine(dir);
			ship.Serialize(streamWriter);
			// X index outer, Y index inner; LoadGame must use the same nesting.
			for (int i = 0; i < 8; i++)
			{
				for (int j = 0; j < 8; j++)
				{
					federation[i, j].Serialize(streamWriter);
				}
			}
			streamWriter.Flush();
			streamWriter.Close();
		}

		/// <summary>
		/// Reads values in exactly the order SaveGame writes them and returns true only if every
		/// line parses. A parse or read error closes the file, appends the message and returns
		/// false.
		/// </summary>
		internal bool LoadGame()
		{
			Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
			openFileDialog.DefaultExt = ".sav";
			openFileDialog.Filter = "Save files (.sav)|*.sav";
			bool? dialogResult = openFileDialog.ShowDialog();
			if (!dialogResult.HasValue)
			{
				return false;
			}
			if (!dialogResult.GetValueOrDefault() || dialogResult == null)
			{
				return false;
			}
			string fileName = openFileDialog.FileName;
			StreamReader streamReader;
			try
			{
				streamReader = new StreamReader(fileName);
			}
			catch (Exception ex)
			{
				messageLine1 = messageLine1 + "Could not open \"" + fileName + "\":\n" + ex.Message + "\n";
				return false;
			}
			try
			{
				string s = streamReader.ReadLine();
				totalKlingonsRemaining = int.Parse(s);
				s = streamReader.ReadLine();
				timeUnitsRemaining = int.Parse(s);
				s = streamReader.ReadLine();
				difficultyLevel = int.Parse(s);
				s = streamReader.ReadLine();
				energy = int.Parse(s);
				s = streamReader.ReadLine();
				shields = int.Parse(s);
				s = streamReader.ReadLine();
				phaserSetting = int.Parse(s);
				s = streamReader.ReadLine();
				probes = int.Parse(s);
				s = streamReader.ReadLine();
				engineMode = (EngineMode)int.Parse(s);
				s = streamReader.ReadLine();
				sectorX = int.Parse(s);
				s = streamReader.ReadLine();
				sectorY = int.Parse(s);
				s = streamReader.ReadLine();
				energyConsumed = int.Parse(s);
				s = streamReader.ReadLine();
				probesUsed = int.Parse(s);
				s = streamReader.ReadLine();
				dir = char.Parse(s);
				ship.Deserialize(streamReader);
				for (int i = 0; i < 8; i++)
				{
					for (int j = 0; j < 8; j++)
					{
						federation[i, j].Deserialize(streamReader);
					}
				}
				streamReader.Close();
				return true;
			}
			catch (Exception ex2)
			{
				streamReader.Close();
				messageLine1 = messageLine1 + "Error reading \"" + fileName + "\":\n" + ex2.Message + "\n";
				return false;
			}
		}

		/// <summary>
		/// Returns 5 divided by the straight-line distance to the Klingon, for example 1.0 for an
		/// offset of (3, 4) and 5.0 when adjacent. Klingons never share the ship's cell, so the
		/// distance is never zero.
		/// </summary>
		private double DistanceFactor(int klingonNumber)
		{
			int num = klingonsInCurrentSector[klingonNumber - 1].pos.X - ship.X;
			int num2 = klingonsInCurrentSector[klingonNumber - 1].pos.Y - ship.Y;
			return 5.0 / Math.Sqrt((double)(num * num) + (double)(num2 * num2));
		}

		/// <summary>
		/// klingonNumber is 1-based. Each shot costs phaserSetting energy, and its damage is
		/// phaserSetting times DistanceFactor, rounded. A setting of 17 hits for 17 at distance 5
		/// and 85 when adjacent, so a level-1 Klingon with 51 to 63 shields takes four hits at
		/// distance 5.
		/// </summary>
		private void FirePhasers(int klingonNumber)
		{
			if (engineMode == EngineMode.Warp)
			{
				messageLine1 = "Phasers can't be fired while at warp.";
				messageTimer = 5;
			}
			else if (klingonsInCurrentSector == null || klingonsInCurrentSector.Length < klingonNumber || klingonsInCurrentSector[klingonNumber - 1].pos.X < 0)
			{
				messageLine1 = "No klingon number " + klingonNumber + " here, dummy!";
				messageTimer = 5;
			}
			else if (energy < phaserSetting)
			{
				messageLine1 = "Not enough energy to fire the phasers at their current setting.";
				messageTimer = 5;
			}
			else
			{
				int num = (int)(DistanceFactor(klingonNumber) * (double)phaserSetting + 0.5);
				klingonsInCurrentSector[klingonNumber - 1].shields -= num;
				messageLine1 = num + " point phaser hit on klingon, " + klingonsInCurrentSector[klingonNumber - 1].shields + " left for shields.";
				energy -= phaserSetting;
				// Running out of energy on this shot ends the game before any destruction
				// animation.
				if (energy <= 0)
				{
					tickTimer.Stop();
					owningWindow.OutOfEnergy();
				}
				else if (klingonsInCurrentSector[klingonNumber - 1].shields < 0)
				{
					tickTimer.Stop();
					tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 80);
					timerMode = TimerMode.PhaserExplosion;
					explodingKlingonNumber = klingonNumber;
					tickTimer.Start();
				}
			}
			InvalidateVisual();
		}

		/// <summary>
		/// A probe costs one probe and 15 energy and flies from the ship's cell along the current
		/// heading; it is counted in probesUsed for the efficiency rating.
		/// </summary>
		private void FireProbe()
		{
			if (engineMode == EngineMode.Warp)
			{
				messageLine1 = "Probes can't be launched while at warp.";
				messageTimer = 5;
			}
			else if (probes == 0)
			{
				messageLine1 = "No probes left in storage.";
				messageTimer = 5;
			}
			else if (energy < 15)
			{
				messageLine1 = "Not enough energy to arm a probe.";
				messageTimer = 5;
			}
			else
			{
				probes--;
				probesUsed++;
				energy -= 15;
				if (energy <= 0)
				{
					tickTimer.Stop();
					owningWindow.OutOfEnergy();
				}
				else
				{
					tickTimer.Stop();
					tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 60);
					timerMode = TimerMode.ProbeFiring;
					firedProbe = ship;
					firedProbeDirection = PositionChangeWhenMoving;
					tickTimer.Start();
				}
			}
			InvalidateVisual();
		}

		private void UserControl_KeyDown(object sender, KeyEventArgs e)
		{
			DoKeyDown(e);
		}

		/// <summary>
		/// Most commands are ignored outside normal ticking so they cannot interrupt an animation
		/// or probe flight. Dialogs pause the timer while they are open.
		/// </summary>
		internal void DoKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
			// A and Q both abort; the clock is paused during the confirmation and resumes if the
			// player declines.
			case Key.A:
			case Key.Q:
				tickTimer.Stop();
				if (MessageBox.Show("Do you really want to abort the mission?", "confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					owningWindow.AbortMission();
					break;
				}
				tickTimer.Start();
				break;
			case Key.Left:
				if (dir != '←')
				{
					dir = '←';
					InvalidateVisual();
				}
				break;
			case Key.Up:
				if (dir != '↑')
				{
					dir = '↑';
					InvalidateVisual();
				}
				break;
			case Key.Right:
				if (dir != '→')
				{
					dir = '→';
					InvalidateVisual();
				}
				break;
			case Key.Down:
				if (dir != '↓')
				{
					dir = '↓';
					InvalidateVisual();
				}
				break;
			case Key.D1:
			case Key.D2:
			case Key.D3:
			case Key.D4:
				if (timerMode == TimerMode.Normal)
				{
					// Key.D1 to D4 are consecutive, so subtracting Key.D0 gives the Klingon number
					// 1..4.
					FirePhasers(e.Key - Key.D0);
				}
				break;
			case Key.Space:
				if (timerMode == TimerMode.Normal)
				{
					FireProbe();
				}
				break;
			case Key.P:
			{
				tickTimer.Stop();
				SettingDialog settingDialog3 = new SettingDialog();
				settingDialog3.Prompt = "How much energy do you want each phaser shot to use?";
				// A shot may use up to all current energy.
				settingDialog3.MaxValue = energy;
				settingDialog3.Setting = phaserSetting;
				settingDialog3.ShowDialog();
				if (settingDialog3.UserPressedOK)
				{
					phaserSetting = settingDialog3.Setting;
					InvalidateVisual();
				}
				tickTimer.Start();
				break;
			}
			case Key.S:
			{
				tickTimer.Stop();
				SettingDialog settingDialog2 = new SettingDialog();
				settingDialog2.Prompt = "Allocate how much energy to the shields?";
				// Energy and shields are pooled, and the cap of one less than the pool keeps at
				// least 1 energy. For example, energy 800 with shields 100 set to 300 leaves
				// energy 600.
				settingDialog2.MaxValue = energy + shields - 1;
				settingDialog2.Setting = shields;
				settingDialog2.ShowDialog();
				if (settingDialog2.UserPressedOK)
				{
					energy += shields;
					shields = settingDialog2.Setting;
					energy -= shields;
					InvalidateVisual();
				}
				tickTimer.Start();
				break;
			}
			case Key.I:
				// Impulse can be chosen from warp; that switch puts the timer back on full time
				// units.
				if (timerMode != TimerMode.Normal && timerMode != TimerMode.Warping)
				{
					break;
				}
				if (engineMode == EngineMode.Impulse)
				{
					break;
				}
				if (engineMode == EngineMode.Warp)
				{
					tickTimer.Stop();
					tickTimer.Interval = TimeUnitDuration;
					timerMode = TimerMode.Normal;
					tickTimer.Start();
				}
				engineMode = EngineMode.Impulse;
				messageLine1 = "Impulse drive engaged!";
				messageTimer = 5;
				InvalidateVisual();
				break;
			case Key.W:
				// Warp can only be started from normal ticking. Sub-steps restart at 0 so a full
				// ten run before the next time unit.
				if (timerMode != TimerMode.Normal)
				{
					break;
				}
				if (engineMode == EngineMode.Warp)
				{
					break;
				}
				engineMode = EngineMode.Warp;
				messageLine1 = "Warp drive engaged!";
				messageTimer = 5;
				tickTimer.Stop();
				tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 105 - difficultyLevel * 15);
				timerMode = TimerMode.Warping;
				warpSubImpulse = 0;
				tickTimer.Start();
				InvalidateVisual();
				break;
			case Key.E:
				if (timerMode == TimerMode.Normal || timerMode == TimerMode.Warping)
				{
					if (engineMode == EngineMode.Warp)
					{
						engineMode = EngineMode.Stopped;
						messageLine1 = "Warp engines disengaged.";
						messageTimer = 5;
						tickTimer.Stop();
						tickTimer.Interval = TimeUnitDuration;
						timerMode = TimerMode.Normal;
						tickTimer.Start();
						InvalidateVisual();
					}
					else if (engineMode == EngineMode.Impulse)
					{
						engineMode = EngineMode.Stopped;
						messageLine1 = "Impulse engines disengaged.";
						messageTimer = 5;
						InvalidateVisual();
					}
				}
				break;
			// The clock is paused while the save dialog is open.
			case Key.G:
				if (timerMode != TimerMode.Normal)
				{
					break;
				}
				tickTimer.Stop();
				SaveGame();
				tickTimer.Start();
				break;
			}
		}
	}
}
