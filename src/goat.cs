/*
 * Runs a derivative-free optimisation of Grasshopper number sliders and gene pools by driving the
 * native nlopt library, with a licence check before each run. A double-click passes the licence
 * check and then runOptimization, which shows the settings dialog, collects the connected inputs,
 * reads their bounds and current values, and configures an nlopt solver. During nlopt_optimize the
 * native solver calls back into nlopt_objective, which finds this instance through a GCHandle and
 * calls eval; eval writes the candidate point into the sliders, recomputes the document and reads
 * the objective. The run shares state across these calls through the solver handle, the progress
 * window, the time limit and the stop reason. setupConnections must succeed before the bounds,
 * point and evaluation helpers are used, because each of them checks connectionsAreSetup first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

using Rhino;

using GalapagosComponents;

using System.Security.Cryptography;

using System.IO;
using System.Windows.Forms;

namespace goat
{
    /// <summary>
    /// Galapagos-based component whose inputs are slider and gene-pool guids and whose output is
    /// one numeric parameter. Each unknown of the optimisation is one slider value or one gene
    /// value.
    /// </summary>
    public class goat : GalapagosObject
    {
        

        // nlopt methods, see nlopt.h for details
        [DllImport("goat_nlopt.dll")]
        static extern void nlopt_version(out int major, out int minor, out int bugfix);

        /// <summary>
        /// Returns an opaque solver handle for an n-dimensional problem. Every other nlopt call
        /// here takes this handle, and nlopt_destroy releases it.
        /// </summary>
        [DllImport("goat_nlopt.dll")]
        static extern IntPtr nlopt_create(nlopt_algorithm algorithm, uint n);

        [DllImport("goat_nlopt.dll")]
        static extern void nlopt_destroy(IntPtr opt);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_lower_bounds(IntPtr opt, double[] lb);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_upper_bounds(IntPtr opt, double[] ub);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_xtol_rel(IntPtr opt, double tol);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_ftol_rel(IntPtr opt, double tol);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_xtol_abs(IntPtr opt, double[] tol);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_ftol_abs(IntPtr opt, double tol);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_stopval(IntPtr opt, double stopval);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_maxtime(IntPtr opt, double maxtime);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_force_stop(IntPtr opt);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_min_objective(IntPtr opt, nlopt_func f, IntPtr f_data);

        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_set_max_objective(IntPtr opt, nlopt_func f, IntPtr f_data);

        /// <summary>
        /// x points to unmanaged memory that holds the starting point on entry and, by nlopt's
        /// contract, the best point found on return. opt_f receives the objective value at that
        /// point.
        /// </summary>
        [DllImport("goat_nlopt.dll")]
        static extern nlopt_result nlopt_optimize(IntPtr opt, IntPtr x, out double opt_f);

        // datatypes and enumerations of nlopt, see nlopt.h for details
        enum nlopt_result {
            /// <summary>
            /// The numeric values must match the native library exactly. Negative codes mean
            /// failure and positive codes mean success, and the result summary relies on that sign
            /// through "result &gt; 0".
            /// </summary>
            NLOPT_FAILURE = -1, /* generic failure code */
            NLOPT_INVALID_ARGS = -2,
            NLOPT_OUT_OF_MEMORY = -3,
            NLOPT_ROUNDOFF_LIMITED = -4,
            NLOPT_FORCED_STOP = -5,
            NLOPT_SUCCESS = 1, /* generic success code */
            NLOPT_STOPVAL_REACHED = 2,
            NLOPT_FTOL_REACHED = 3,
            NLOPT_XTOL_REACHED = 4,
            NLOPT_MAXEVAL_REACHED = 5,
            NLOPT_MAXTIME_REACHED = 6,
        };
        /// <summary>
        /// The members have no explicit values, so each takes its position starting at 0 (DIRECT is
        /// 0, COBYLA is 25). Their order must match the native enum, or nlopt_create will receive a
        /// different algorithm.
        /// </summary>
        public enum nlopt_algorithm {
            NLOPT_GN_DIRECT,
            NLOPT_GN_DIRECT_L,
            NLOPT_GN_DIRECT_L_RAND,
            NLOPT_GN_DIRECT_NOSCAL,
            NLOPT_GN_DIRECT_L_NOSCAL,
            NLOPT_GN_DIRECT_L_RAND_NOSCAL,
            NLOPT_GN_ORIG_DIRECT,
            NLOPT_GN_ORIG_DIRECT_L,
            NLOPT_GD_STOGO,
            NLOPT_GD_STOGO_RAND,
            NLOPT_LD_LBFGS_NOCEDAL,
            NLOPT_LD_LBFGS,
            NLOPT_LN_PRAXIS,
            NLOPT_LD_VAR1,
            NLOPT_LD_VAR2,
            NLOPT_LD_TNEWTON,
            NLOPT_LD_TNEWTON_RESTART,
            NLOPT_LD_TNEWTON_PRECOND,
            NLOPT_LD_TNEWTON_PRECOND_RESTART,
            NLOPT_GN_CRS2_LM,
            NLOPT_GN_MLSL,
            NLOPT_GD_MLSL,
            NLOPT_GN_MLSL_LDS,
            NLOPT_GD_MLSL_LDS,
            NLOPT_LD_MMA,
            NLOPT_LN_COBYLA,
            NLOPT_LN_NEWUOA,
            NLOPT_LN_NEWUOA_BOUND,
            NLOPT_LN_NELDERMEAD,
            NLOPT_LN_SBPLX,
            NLOPT_LN_AUGLAG,
            NLOPT_LD_AUGLAG,
            NLOPT_LN_AUGLAG_EQ,
            NLOPT_LD_AUGLAG_EQ,
            NLOPT_LN_BOBYQA,
            NLOPT_GN_ISRES,
            NLOPT_AUGLAG,
            NLOPT_AUGLAG_EQ,
            NLOPT_G_MLSL,
            NLOPT_G_MLSL_LDS,
            NLOPT_LD_SLSQP,
            NLOPT_LD_CCSAQ,
            NLOPT_NUM_ALGORITHMS /* not an algorithm, just the number of them */
        };
        /// <summary>
        /// Mirrors nlopt's objective callback. x and gradient are raw pointers to n doubles, and
        /// func_data carries the GCHandle of the goat instance.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate double nlopt_func(uint n, IntPtr x, IntPtr gradient, IntPtr func_data);

        /// <summary>
        /// nlopt reports every stop requested through nlopt_force_stop as NLOPT_FORCED_STOP. This
        /// field records the reason goat had for stopping (user, time or failure) so the summary
        /// can tell them apart. It is reset to NLOPT_SUCCESS before each run.
        /// </summary>
        private nlopt_result m_optForcedStopID = nlopt_result.NLOPT_SUCCESS;
        

        // connected components
        private Grasshopper.Kernel.IGH_Param m_outputParam;
        /// <summary>
        /// Sliders fill the first positions of the unknown vector, in the order of Inputs. The gene
        /// pools follow them.
        /// </summary>
        private List<GH_NumberSlider> m_inputSlider;
        private List<GalapagosGeneListObject> m_inputGenePools;
        /// <summary>
        /// Set by setupConnections and used to recompute the solution after every new point.
        /// </summary>
        private GH_Document m_document;

        // gui stuff
        private OptimizationSettingsWindow m_gfo;
        /// <summary>
        /// Non-null only while nlopt_optimize runs. eval polls its cancel flag on every evaluation.
        /// </summary>
        private OptimizationProgress m_optProgress;

        // software configuration
        public const string PARAM_component_name = "goat";
        public const string PARAM_component_version = "3.0";
        /// <summary>
        /// Settings keys under which checkLicense reads the stored email and activation code.
        /// </summary>
        public const string PARAM_email_SettingsKey = "goat_licenseEmail";
        public const string PARAM_licenseKey_SettingsKey = "goat_licenseKey";
        /// <summary>
        /// File name that findMyInstallationDirectory searches for to locate the native library
        /// folders.
        /// </summary>
        public const string PARAM_gha_file_name = "goat.gha";

        // internals
        private DateTime m_optStopTime;
        /// <summary>
        /// Solver of the current run. The callbacks need it to call nlopt_force_stop, and it is
        /// only meaningful between nlopt_create and nlopt_destroy in runOptimization.
        /// </summary>
        private IntPtr m_currentNLopt;

        /// <summary>
        /// Besides setting component metadata, extends the process PATH with the bitness-specific
        /// subfolder next to goat.gha. This lets the DllImport of goat_nlopt.dll resolve on its
        /// first call.
        /// </summary>
        public goat()
        {   
            this.NewInstanceGuid();
            this.Name = PARAM_component_name;
            this.Category = "Params";
            this.SubCategory = "Util";
            this.NickName = PARAM_component_name;
            this.Description = "goat provides deterministic, gradient-free optimization. For the GUI, it is based Galapagos, for the optimization back-end it relies on the nlopt library.";
            this.m_outputParam = null;
            m_inputSlider = new List<GH_NumberSlider>();
            m_inputGenePools = new List<GalapagosGeneListObject>();
            

            // goat.gha can run as a 32bit and a 64bit application, we set the right library paths for DLL loading
            string assemblyPath = findMyInstallationDirectory();
            // A 4-byte pointer means a 32-bit process, so the 32-bit native library folder is
            // chosen. Otherwise the 64-bit folder is used.
            if (IntPtr.Size == 4)
            {
                assemblyPath = assemblyPath + "\\goat_32bit";
            }
            else
            {
                assemblyPath = assemblyPath + "\\goat_64bit";
            }


            // The folder is appended only when PATH does not already contain it, so creating many
            // goat components adds it once.
            string oldPATH = Environment.GetEnvironmentVariable("PATH");
            if(oldPATH.Contains(assemblyPath) == false)
                Environment.SetEnvironmentVariable("PATH", oldPATH + ";" + assemblyPath);
        }

        public override void CreateAttributes()
        {
            m_attributes = new goatAttributes(this);
        }




        /// <summary>
        /// Fixed identity of this component type, which Grasshopper uses to recognise it in saved
        /// documents. Changing it would stop existing files from finding the component.
        /// </summary>
        public override System.Guid ComponentGuid
        {
            get { return new Guid("{FA8DF427-9A40-49B9-9F95-7B0B53275162}"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            // 24x24
            get
            {
                return global::goat.Properties.Resources.grasshopper_goat_icon;
            }
        }

        /// <summary>
        /// Searches every Grasshopper assembly folder, including subfolders, for a file named
        /// goat.gha and returns its directory. It returns "" when nothing is found, and also when
        /// two matches exist, after warning the user.
        /// </summary>
        public static string findMyInstallationDirectory()
        {
            // get the Grasshopper library folders using the assembly search paths
            List<Grasshopper.Kernel.GH_AssemblyFolderInfo> ghAssemblyFolderInfoList = Folders.AssemblyFolders;
            // The HashSet drops folder entries that compare equal, so a folder listed twice is not
            // reported as a second installation.
            HashSet<GH_AssemblyFolderInfo> ghAssemblyFolderInfoHashSet = new HashSet<GH_AssemblyFolderInfo>(ghAssemblyFolderInfoList);
            string assemblyDirectory = "";
            foreach (Grasshopper.Kernel.GH_AssemblyFolderInfo info in ghAssemblyFolderInfoHashSet)
            {
                string assemblyPath = info.Folder;
                // Directory.GetFiles throws for a folder that does not exist, so such entries are
                // skipped.
                if (Directory.Exists(assemblyPath) == false) // crash protection is better!
                    continue;
               


                // find goat.gha
                string[] files = Directory.GetFiles(assemblyPath, "*.gha", SearchOption.AllDirectories);

                // check if these are goat files
                foreach(var file in files)
                {
                    // The separator prefix makes only an exact file name match. For example,
                    // "...\goat.gha" matches but "...\mygoat.gha" does not.
                    if (file.EndsWith("" + Path.DirectorySeparatorChar + PARAM_gha_file_name) == true)
                    {
                        // A second match means two installations. The method returns "" at once
                        // rather than picking one.
                        if(assemblyDirectory.Length > 0)
                        {
                            MessageBox.Show("We found multiple installation directories of " + PARAM_gha_file_name + ". Please remove the file " + PARAM_gha_file_name + " from either " + assemblyDirectory + " or " + Path.GetDirectoryName(file) + ".", "goat - Warning");
                            return "";
                        }
                        assemblyDirectory = Path.GetDirectoryName(file);
                    }
                }
            }
            return assemblyDirectory;
        }

        /// <summary>
        /// Calling nlopt_version is the first use of the native library, so a missing or
        /// wrong-bitness DLL surfaces here as an exception.
        /// </summary>
        public static string getNLoptVersion()
        {
            int major, minor, bugfix;
            nlopt_version(out major, out minor, out bugfix);
            return major + "." + minor + "." + bugfix;
        }

        /// <summary>
        /// Probes the DLL through getNLoptVersion and turns load exceptions into user messages.
        /// BadImageFormatException is reported separately because it arises when the DLL's bitness
        /// does not match the process.
        /// </summary>
        public static bool testLoadNLoptDLL()
        {
            try
            {
                getNLoptVersion();
                return true;
            }
            catch (System.DllNotFoundException e)
            {
                MessageBox.Show("There was a problem loading the nlopt library DLL. Please make sure that you installed all three files of the goat distribution to the correct location (http://www.vendor.example/en/goat/documentation.html).\n\n" + e.Message, "goat - Error");
                return false;
            }
            catch (System.BadImageFormatException e)
            {
                MessageBox.Show("There was a problem loading the nlopt library DLL. This kind of error typically occurs if you installed the 32-bit version of goat for a 64-bit Rhino or vice versa (http://www.vendor.example/en/goat/documentation.html)..\n\n" + e.Message, "goat - Error");
                return false;
            }
            catch (Exception e)
            {
                MessageBox.Show("There was a problem loading the nlopt library DLL (http://www.vendor.example/en/goat/documentation.html)..\n\n" + e.Message, "goat - Error");
                return false;
            }            
        }


        

        /// <summary>
        /// Identifier passed with every Tracing.Assert from this class.
        /// </summary>
        private Guid assertGuid { get { return new Guid("{99901EE0-F8D4-47D7-B57E-5B0DC97E1A8C}"); } }

        /// <summary>
        /// Static entry point that nlopt calls for each evaluation. It recovers the goat instance
        /// from the GCHandle in func_data, copies the n coordinates into a managed array and
        /// delegates to eval. On failure it sets the stop reason to NLOPT_FAILURE, forces the
        /// solver to stop and returns NaN.
        /// </summary>
        private static double nlopt_objective(uint n, IntPtr _x, IntPtr _gradient, IntPtr func_data)
        {
            // get goat instance (saved in func_data)
            GCHandle GCH = GCHandle.FromIntPtr(func_data);
            goat myInstance = (goat)GCH.Target;

            // extract x from _x
            double[] x = new double[n];
            // x is only valid for the duration of this call, so it is copied into a managed array
            // before any other work.
            Marshal.Copy(_x, x, 0, (int)n);

            // gradient information is not supported by our interface
            if (_gradient != IntPtr.Zero)
            {
                // A non-null gradient pointer means the solver expects derivatives. The algorithm
                // menu offers only derivative-free methods, so this path reports an assertion and
                // returns 0.
                Tracing.Assert(myInstance.assertGuid, "nlopt asks for gradient information.");
                return 0;
            }

            // call main evaluation path
            double val;
            if (!myInstance.eval(x, out val))
            {
                // evaluation failed, stop the optimization
                myInstance.m_optForcedStopID = goat.nlopt_result.NLOPT_FAILURE;
                // Both branches return NaN. The check only adds an assertion when the stop request
                // itself was rejected.
                if (nlopt_force_stop(myInstance.m_currentNLopt) != nlopt_result.NLOPT_SUCCESS)
                {
                    Tracing.Assert(myInstance.assertGuid, "Failed to force a stop on the optimization solver (user).");
                    return double.NaN;
                }
                return double.NaN;
            }
            return val;
        }

        /// <summary>
        /// The optimisation starts only after the licence check succeeds.
        /// </summary>
        public void processDoubleClick()
        {
            if (!checkLicense())
                return;

            runOptimization();
        }

        // everything after the licence check
        internal void runOptimization()
        {
            // Verifies that the DLL loads before any dialogs are shown, so a broken installation
            // fails early.
            if (!testLoadNLoptDLL())
                return;

            // show initial configuration gui
            string[] toStr = { "Local, linear approximations (COBYLA)", /* 25 */
                             "Local, quadratic approximations (BOBYQA)", /* 34 */
                             "Local, Subplex Nelder-Mead variant (Sbplx)", /* 29 */
                             "Global, deterministic (DIRECT)", /* 1 */
                             "Global, evolutionary (CRS2)" /* 19 */
                           };
            // Parallel to toStr: the label at index i selects the algorithm at index i. The
            // numbers in toStr's comments are these enum positions.
            nlopt_algorithm[] toAlgo = { nlopt_algorithm.NLOPT_LN_COBYLA,
                                         nlopt_algorithm.NLOPT_LN_BOBYQA,
                                         nlopt_algorithm.NLOPT_LN_SBPLX,
                                         nlopt_algorithm.NLOPT_GN_DIRECT_L,
                                         nlopt_algorithm.NLOPT_GN_CRS2_LM
                                       };

            // The dialog is created once per component and reused, so the previous choices appear
            // again on the next run.
            if (this.m_gfo == null)
                m_gfo = new OptimizationSettingsWindow(toStr, toAlgo, nlopt_algorithm.NLOPT_LN_COBYLA);
            m_gfo.ShowDialog();

            // Cancelling the dialog aborts before any connections or solver are touched.
            if (!m_gfo.ok)
                return;

            // check component connections
            if (!setupConnections())
                return;

            // get bounds
            double[] lb, ub;
            // getBounds and getCurrentPoint both rely on the lists that setupConnections just
            // filled. Their arrays share one layout: sliders first, then the genes of each gene
            // pool.
            if (!getBounds(out lb, out ub))
                return;

            // get initial guess
            double[] initialGuess;
            // The current slider and gene values become the starting point, so rerunning continues
            // from the last result.
            if (!getCurrentPoint(out initialGuess))
                return;

            // The solver's dimension equals the number of unknowns. nlopt requires the bounds
            // arrays and x to have exactly this length.
            m_currentNLopt = nlopt_create(m_gfo.getAlgorithm(), (uint)initialGuess.Length);

            // set bounds
            if (nlopt_set_lower_bounds(m_currentNLopt, lb) != nlopt_result.NLOPT_SUCCESS)
            {
                Tracing.Assert(assertGuid, "Failed to set nlopt lower bounds.");
                return;
            }
            if (nlopt_set_upper_bounds(m_currentNLopt, ub) != nlopt_result.NLOPT_SUCCESS)
            {
                Tracing.Assert(assertGuid, "Failed to set nlopt upper bounds.");
                return;
            }

            // set stopping criteria

            if (m_gfo.stopByFTolRel())
                if (nlopt_set_ftol_rel(m_currentNLopt, m_gfo.getFTolRel()) != nlopt_result.NLOPT_SUCCESS)
                {
                    // Only the stopping criteria the user enabled are passed to nlopt. The others
                    // keep nlopt's defaults.
                    Tracing.Assert(assertGuid, "Failed to set nlopt_set_ftol_rel stopping criteria.");
                    return;
                }

            if (m_gfo.stopByXTolRel())
                if (nlopt_set_xtol_rel(m_currentNLopt, m_gfo.getXTolRel()) != nlopt_result.NLOPT_SUCCESS)
                {
                    Tracing.Assert(assertGuid, "Failed to set nlopt_set_xtol_rel stopping criteria.");
                    return;
                }

            if (m_gfo.stopByStopVal())
                if (nlopt_set_stopval(m_currentNLopt, m_gfo.getStopVal()) != nlopt_result.NLOPT_SUCCESS)
                {
                    Tracing.Assert(assertGuid, "Failed to set nlopt_set_stopval stopping criteria.");
                    return;
                }

            // bind this instance to the callback function
            GCHandle ptr_this = GCHandle.Alloc(this);
            nlopt_func my_nlopt_func = new nlopt_func(nlopt_objective);
            // Native code keeps only the function pointer, so the delegate is pinned by a handle.
            // Otherwise the garbage collector could reclaim it while nlopt still calls it.
            GCHandle my_nlopt_func_handle = GCHandle.Alloc(my_nlopt_func); //prevent garbage collection

            // set objective
            if (m_gfo.minimize())
            {
                // Minimise and maximise share one callback. Only the nlopt setter differs, so eval
                // always returns the raw objective value.
                if (nlopt_set_min_objective(m_currentNLopt, my_nlopt_func, System.Runtime.InteropServices.GCHandle.ToIntPtr(ptr_this)) != nlopt_result.NLOPT_SUCCESS)
                {
                    Tracing.Assert(assertGuid, "Failed to set nlopt min objective.");
                    return;
                }
            } else if (m_gfo.maximize())
            {
                if (nlopt_set_max_objective(m_currentNLopt, my_nlopt_func, System.Runtime.InteropServices.GCHandle.ToIntPtr(ptr_this)) != nlopt_result.NLOPT_SUCCESS)
                {
                    Tracing.Assert(assertGuid, "Failed to set nlopt max objective.");
                    return;
                }
            }
            else
            {
                // The settings dialog reported neither direction, so the run is abandoned before
                // optimising.
                Tracing.Assert(assertGuid, "Invalid operation mode (min or max or what?).");
                return;
            }

            

            // marshal the starting point
            IntPtr initialGuessUMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(initialGuess.Length * System.Runtime.InteropServices.Marshal.SizeOf(typeof(double)));
            // Copies the starting point into unmanaged memory. nlopt overwrites this same buffer
            // with the best point it finds.
            System.Runtime.InteropServices.Marshal.Copy(initialGuess, 0, initialGuessUMem, initialGuess.Length);

            // start optimization!
            m_optProgress = new OptimizationProgress();
            // Show is used instead of ShowDialog, so the window stays open while nlopt_optimize
            // blocks this thread. eval reads its cancel flag between evaluations.
            m_optProgress.Show();
            // The time limit is enforced by eval, not by nlopt_set_maxtime, and so is checked only
            // at evaluation boundaries. Without a limit the deadline is placed 100 years ahead.
            if (m_gfo.stopByMaxTime())
                m_optStopTime = DateTime.Now.AddSeconds(m_gfo.getMaxTime());
            else
                m_optStopTime = DateTime.Now.AddYears(100);

            this.m_optForcedStopID = goat.nlopt_result.NLOPT_SUCCESS;
            // Keeps a failure code if nlopt_optimize throws before returning, so the summary then
            // reports a failure.
            nlopt_result result = nlopt_result.NLOPT_FAILURE; // unknown return state
            double opt_f = 99999999999999999.0;

            try
            {
                // Blocks until the solver finishes. Every evaluation happens synchronously inside
                // this call, through nlopt_objective and eval.
                result = nlopt_optimize(m_currentNLopt, initialGuessUMem, out opt_f);
            }
            catch (NullReferenceException e)
            {
                MessageBox.Show("During optimization, the system reported a low-level Null Reference Excpetion.\n\n" + e.Message, "goat - Error");
                // do not break
            }
            catch (Exception e)
            {
                MessageBox.Show("During optimization, the system reported to following low-level error message:\n\n" + e.Message, "goat - Error");
                // do not break
            }
            // The progress window is closed and cleared before the final point is written.
            // Clearing it also stops eval from acting on its cancel flag afterwards.
            m_optProgress.Close();
            m_optProgress = null;

            // extract the result
            System.Runtime.InteropServices.Marshal.Copy(initialGuessUMem, initialGuess, 0, initialGuess.Length);

            // finish: set x to x_found
            if (!setCurrentPointAndRecompute(initialGuess))
            {
                // On this early exit the run releases everything it allocated: the buffer, both
                // GCHandles and the solver.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(initialGuessUMem);
                my_nlopt_func_handle.Free();
                ptr_this.Free();
                nlopt_destroy(m_currentNLopt);
                return;
            }

            // say goodbye!
            string msg = "The optimization stopped for an unknown reason.";
            
            // Maps nlopt's result to a message. NLOPT_FORCED_STOP is resolved further through
            // m_optForcedStopID, because nlopt cannot tell which of goat's stop requests caused
            // it.
            if(result == goat.nlopt_result.NLOPT_STOPVAL_REACHED)
                msg = "The optimization succeeded and stopped, as the configured stopping value was reached.";
            else if (result == goat.nlopt_result.NLOPT_FTOL_REACHED)
                msg = "The optimization succeeded and stopped, as the change in the objective's value fell below the configured threshold.";
            else if (result == goat.nlopt_result.NLOPT_XTOL_REACHED)
                msg = "The optimization succeeded and stopped, as the change in the variables fell below the configured threshold.";
            else if (result == goat.nlopt_result.NLOPT_MAXEVAL_REACHED)
                msg = "The optimization succeeded and stopped, as the configured maximal allowed number of evaluations was exceeded.";
            else if (result == goat.nlopt_result.NLOPT_ROUNDOFF_LIMITED)
                msg = "The optimization stopped because round-off errors prevented any further progress. Nevertheless, the result is typically usable.";
            else if (result == goat.nlopt_result.NLOPT_FORCED_STOP)
            {
                // Set by eval for the time limit and user cancel, and by nlopt_objective or the
                // objective dialog for errors and user stops.
                if(m_optForcedStopID == goat.nlopt_result.NLOPT_MAXTIME_REACHED)
                    msg = "The optimization succeeded and stopped, as the configured maximal running time was exceeded.";
                else if (m_optForcedStopID == goat.nlopt_result.NLOPT_FORCED_STOP)
                    msg = "The optimization was requested to stop on user request. The best solution found so far is returned as final solution.";
                else if (m_optForcedStopID == goat.nlopt_result.NLOPT_FAILURE)
                    msg = "The optimization was aborted because of an error.";
            }
            else if (result > 0)
                msg = "The optimization succeeded.";            
            else 
                msg = "The optimization failed: We suggest to re-run the optimization with relaxed configuration parameters, a different optimization algorithm or remodelled objective. (The nlopt return code was " + result + ")";
            
            MessageBox.Show(msg, "goat - Result summary");

            // The buffer, both handles and the solver are freed only after the final point was
            // read and applied, because the result was copied out of the buffer.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(initialGuessUMem);
            my_nlopt_func_handle.Free();
            ptr_this.Free();
            nlopt_destroy(m_currentNLopt);
        }

        /// <summary>
        /// Reads the stored email and 20-byte base64 code. Any failed check shows the entry dialog
        /// and, when the dialog reports ok, starts checking again from the beginning, so it repeats
        /// until the code verifies or the user cancels. The code consists of a 4-byte big-endian
        /// expiry in Unix-epoch seconds followed by a 16-byte RSA signature of the MD5 hash of the
        /// expiry and email.
        /// </summary>
        private bool checkLicense()
        {
            // get email
            string email = Instances.Settings.GetValue(PARAM_email_SettingsKey, "");
            string license = Instances.Settings.GetValue(PARAM_licenseKey_SettingsKey, "");

            // check format
            if (email.Length == 0 || license.Length == 0)
                return enterLicense("Welcome to goat!") && checkLicense();

            byte[] licenseBytes;
            try
            {
                licenseBytes = Convert.FromBase64String(license);
            } catch(Exception)
            {
                if (enterLicense("The activation code is of invalid format. Please check that you entered the activation code correctly."))
                    return checkLicense();
                return false;
            }

            // 20 bytes are 4 bytes of expiry plus 16 bytes of signature.
            if (licenseBytes.Length != 20)
                return enterLicense("The activation code is of invalid length. Please check that you entered the activation code correctly.") && checkLicense();
            // 4 bytes valid until (don't forget: Big-Endian!)
            int validuntil = 0;

            // Builds the expiry most significant byte first. For example, the bytes 00 00 01 00
            // give ((0·256+0)·256+1)·256+0 = 256 seconds.
            for (int i = 0; i < 4; i++)
            {
                validuntil = validuntil << 8;
                validuntil += licenseBytes[i];
            }
            // convert valid until to time
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            // The expiry is converted to local time so that it can be compared with DateTime.Now,
            // which is also local.
            dtDateTime = dtDateTime.AddSeconds(validuntil).ToLocalTime();

            // check if still valid
            if (dtDateTime < DateTime.Now)
                return enterLicense("Your activation code has expired. Renew it today for free!") && checkLicense();

            // 16 bytes rsa signed hash
            BigInteger number = 0;
            // Reads the 16 signature bytes as one non-negative big-endian integer. Shifting by 8
            // and adding each byte keeps the value positive regardless of the top bit.
            for (int i = 0; i < 16; i++)
            {
                number = number << 8;
                number += licenseBytes[4 + i];
            }

            // The RSA public exponent. The signature is raised to it modulo the modulus to recover
            // the signed value.
            BigInteger exponent = 65537;

            // public key modulus (placeholder)
            Byte[] bytes = new Byte[] {0x00, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11 };
            Array.Reverse(bytes); // .NET's BigInteger reads in cpu-endianess ordering, however, RSA is big-endian ordered, swap here so that Big-Endian data is correctly transformed to cpu-endianess ordering
            // The BigInteger constructor treats the bytes as little-endian two's complement, which
            // is why they were reversed from big-endian just above.
            BigInteger modulus = new BigInteger(bytes);

            // decrypt hash (should equal the MD5 hash of valid until + email, first byte zeroed)
            BigInteger decryptedHash = BigInteger.ModPow(number, exponent, modulus);
            
            // 128-bit result, maybe fill with leading 0 bytes
            Byte[] licenseHash = decryptedHash.ToByteArray();

            // sanity check
            byte[] finalLicenseHash = new byte[16];
            // ToByteArray returns the minimal little-endian bytes. A result shorter than 16 bytes
            // is padded with leading zeros; for example, 15 bytes give diff 1 and
            // finalLicenseHash[0] = 0.
            int diff = 16 - licenseHash.Length;
            for (uint i = 0 ; i < diff; i++) {
                finalLicenseHash[i] = 0;
            }
            // Copies the bytes in reverse, so finalLicenseHash holds the value big-endian, the
            // same byte order as the MD5 digest it is compared with.
            for (uint i = 0; i < licenseHash.Length; i++) {
                finalLicenseHash[diff + i] = licenseHash[licenseHash.Length - 1 - i];
            }
            
            MD5 md5Hasher = MD5.Create();
            
            // The expiry is written as decimal digits directly followed by the email and encoded
            // as ASCII. For example, 256 and an email E are hashed as the text "256" + E.
            byte[] toHashBytes = Encoding.ASCII.GetBytes(validuntil + email);
            byte[] hash = md5Hasher.ComputeHash(toHashBytes);

            // The expected value is the digest with its first byte zeroed. The recovered 16-byte
            // value must match it in full.
            hash[0] = 0;
            
            if (!finalLicenseHash.SequenceEqual(hash))
                return enterLicense("Sorry, but we were unable to verify your activation code. Please make sure that you entered the same email address you used when requesting the code and that you did not misspell the activation code.") && checkLicense();
            
            return true;
        }

        /// <summary>
        /// Shows the licence dialog with the given message and returns whether it was confirmed.
        /// checkLicense then reads the settings again.
        /// </summary>
        private bool enterLicense(string message)
        {

            enter_license licenseQuery = new enter_license(message);
            
            licenseQuery.ShowDialog();
            return licenseQuery.ok;
        }

        /// <summary>
        /// Clears the previous connections and resolves the output guid and each input guid in the
        /// current document. Only float sliders and gene pools are accepted; the first invalid
        /// input aborts with a message and false. The order of Inputs fixes the layout of the
        /// unknown vector.
        /// </summary>
        public bool setupConnections()
        {
            // reset members
            this.m_outputParam = null;
            m_inputSlider.Clear();
            m_inputGenePools.Clear();

            // find connected elements, e.g. white slider boxes
            this.m_document = this.OnPingDocument();
            if (this.m_document != null)
            {
                // The output may be missing. In that case eval asks the user for the objective
                // value of each point.
                this.m_outputParam = m_document.FindParameter(this.Output);
                // Returns false with no message only when both output and inputs are absent. With
                // an output but no inputs, the check after the loop reports the problem instead.
                if (this.m_outputParam == null && this.Inputs.Count == 0){
                    return false;
                }

                foreach (Guid sliderGuid in this.Inputs)
                {
                    // resolve slider
                    IGH_DocumentObject inputParam = m_document.FindObject(sliderGuid, true);
                    if (inputParam == null)
                    {
                        MessageBox.Show("The Variables connections to the goat component are inconsistent. This error typically occurs after removing one or more connected number sliders. Please consider deleting and setting up all Variables connections again.", "goat - Error");
                        return false;
                    }

                    // check type
                    if (inputParam is GH_NumberSlider)
                    {
                        GH_NumberSlider inputSlider = (GH_NumberSlider)inputParam;
                        // Integer and other accuracies are rejected. The solver produces arbitrary
                        // doubles that such sliders could not hold.
                        if (inputSlider.Slider.Type != Grasshopper.GUI.Base.GH_SliderAccuracy.Float)
                        {
                            MessageBox.Show("We support only floating point input number sliders. Please check your input components.", "goat - Error");
                            return false;
                        }

                        // add slider
                        m_inputSlider.Add(inputSlider);
                    }
                    else if (inputParam is GalapagosGeneListObject)
                    {
                        m_inputGenePools.Add((GalapagosGeneListObject)inputParam);
                    }
                    else
                    {
                        MessageBox.Show("Input object (variable) is not a number slider or gene pool. Please check your input components.", "goat - Error");
                        return false;
                    }
                    
                }

                // check if there is at least one input slider or gene pool
                if (m_inputSlider.Count <= 0 && m_inputGenePools.Count <= 0)
                {
                    MessageBox.Show("We couldn't find any valid connected input components (variables) such as number sliders or gene pools.", "goat - Error");
                    return false;
                }
            }
            else {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Precondition shared by the helpers below: a document and at least one slider or gene
        /// pool. It does not check the output parameter.
        /// </summary>
        public bool connectionsAreSetup()
        {
            if (m_document != null && (m_inputSlider != null && m_inputSlider.Count > 0 || m_inputGenePools != null && m_inputGenePools.Count > 0))
                return true;
            return false;
        }

        /// <summary>
        /// Each slider is one unknown and each gene pool adds one unknown per gene. For example, 2
        /// sliders and a pool of 3 genes give 5. Returns -1 when connections are not set up.
        /// </summary>
        public int getNrUnknowns() {
            if (!connectionsAreSetup())
            {
                Tracing.Assert(assertGuid, "Setup connections before calling getNrUnknowns.");
                return -1;
            }

            int nrUnknowns = m_inputSlider.Count;
            for (int i = 0; i < m_inputGenePools.Count; i++)
                nrUnknowns += m_inputGenePools[i].Count;

            return nrUnknowns;
        }

        /// <summary>
        /// Fills both arrays in the shared layout. With 2 sliders and a 3-gene pool, indices 0 and
        /// 1 take the slider limits and indices 2 to 4 all take that pool's single Minimum and
        /// Maximum.
        /// </summary>
        public bool getBounds(out double[] lowerBounds, out double[] upperBounds) {
            if (!connectionsAreSetup())
            {
                Tracing.Assert(assertGuid, "Setup connections before calling getBounds.");
                lowerBounds = null;
                upperBounds = null;
                return false;
            }

            int nrUnknowns = getNrUnknowns();
            lowerBounds = new double[nrUnknowns];
            upperBounds = new double[nrUnknowns];

            for(int i = 0; i < m_inputSlider.Count; i++)
            {
                lowerBounds[i] = (double)m_inputSlider[i].Slider.Minimum;
                upperBounds[i] = (double)m_inputSlider[i].Slider.Maximum;
            }
            int offset = m_inputSlider.Count;
            for (int j = 0; j < m_inputGenePools.Count; j++)
            {
                for (int k = 0; k < m_inputGenePools[j].Count; k++)
                {
                    lowerBounds[offset] = (double)m_inputGenePools[j].Minimum;
                    upperBounds[offset] = (double)m_inputGenePools[j].Maximum;
                    offset++;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the current values in the same order as getBounds, so x[i] always lies between
        /// lowerBounds[i] and upperBounds[i] as the sliders report them.
        /// </summary>
        public bool getCurrentPoint(out double[] x)
        {
            if (!connectionsAreSetup())
            {
                Tracing.Assert(assertGuid, "Setup connections before calling getCurrentPoint.");
                x = null;
                return false;
            }

            int nrUnknowns = getNrUnknowns();

            x = new double[nrUnknowns];
            for (int i = 0; i < m_inputSlider.Count; i++)
            {
                x[i] = (double)m_inputSlider[i].Slider.Value;
            }
            int offset = m_inputSlider.Count;
            for (int j = 0; j < m_inputGenePools.Count; j++)
            {
                for (int k = 0; k < m_inputGenePools[j].Count; k++ )
                {
                    x[offset] = (double)m_inputGenePools[j].get_Value(k);
                    offset++;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes x back in the shared layout: sliders first, then the genes of each pool. It
        /// expires each changed object without recomputing, so a single NewSolution afterwards
        /// recomputes with all the new values at once.
        /// </summary>
        public bool setCurrentPointAndRecompute(double[] x) {
            if (!connectionsAreSetup())
            {
                Tracing.Assert(this.assertGuid, "Setup connections before calling setCurrentPointAndRecompute.");
                return false;
            }

            // Guards the fixed layout. A vector of a different length would place values on the
            // wrong inputs.
            if (x.Length != getNrUnknowns())
            {
                Tracing.Assert(this.assertGuid, "Dimension of x does not equal number of input sliders.");
                return false;
            }

            // be kind to the end-user, refresh drawing
            for (int i = 0; i < m_inputSlider.Count; i++)
            {
                m_inputSlider[i].Slider.Value = (decimal)x[i];
                m_inputSlider[i].ExpireSolution(false);
            }
            int offset = m_inputSlider.Count;
            for (int j = 0; j < m_inputGenePools.Count; j++)
            {
                for (int k = 0; k < m_inputGenePools[j].Count; k++)
                {
                    m_inputGenePools[j].set_Value(k, (decimal)x[offset]);
                    offset++;
                }
                m_inputGenePools[j].ExpireSolution(false);
            }
            m_document.NewSolution(true);
            return true;
        }

        /// <summary>
        /// Evaluates one point for nlopt. It first lets Rhino process pending messages, so a click
        /// on the progress window's cancel button registers. A cancel or an expired deadline forces
        /// the solver to stop and returns true with NaN. Otherwise it applies x and reads the
        /// single output value, or asks the user for it. It returns false only on errors, which
        /// nlopt_objective turns into a failure stop.
        /// </summary>
        public bool eval(double[] x, out double val) {
            val = double.NaN;

            // Without this call the UI would stay frozen during the blocking optimisation, and the
            // cancel flag could never change.
            Rhino.RhinoApp.Wait();

            // has the user canceled?
            if (m_optProgress != null && m_optProgress.cancelNLopt) {
                this.m_optForcedStopID = goat.nlopt_result.NLOPT_FORCED_STOP;
                if (nlopt_force_stop(this.m_currentNLopt) != nlopt_result.NLOPT_SUCCESS)
                {
                    Tracing.Assert(assertGuid, "Failed to force a stop on the optimization solver (user).");
                    return false;
                }
                return true;
            }

            // or has it taken too long so far?
            if (m_optStopTime < DateTime.Now) {
                m_optForcedStopID = goat.nlopt_result.NLOPT_MAXTIME_REACHED;
                if (nlopt_force_stop(m_currentNLopt) != nlopt_result.NLOPT_SUCCESS)
                {
                    Tracing.Assert(assertGuid, "Failed to force a stop on the optimization solver (time).");
                    return false;
                }
                return true;
            }

            // set x to current values and recompute grasshopper
            if (!setCurrentPointAndRecompute(x))
                return false;

            // get value either from output component or from user input
            if(m_outputParam != null) {
                // The objective must be exactly one item. Zero items or a list are both rejected
                // with a message.
                if (m_outputParam.VolatileDataCount != 1) {
                    MessageBox.Show("Please make sure that you provide a single valued objective value for any possible variable configuration: VolatileDataCount is not one as expected, but " + m_outputParam.VolatileDataCount + ".", "goat - Error");
                    return false;
                }
                if (m_outputParam.VolatileData.get_Branch(0)[0] == null)
                {
                    MessageBox.Show("Please make sure that you provide a single valued objective value for any possible variable configuration: VolatileData object is null.", "goat - Error");
                    return false;
                }
                // GH_Conversion.Both allows primary and secondary conversion, so numeric-like
                // values such as integers or parsable text are accepted.
                if (!Grasshopper.Kernel.GH_Convert.ToDouble(m_outputParam.VolatileData.get_Branch(0)[0], out val, Grasshopper.Kernel.GH_Conversion.Both))
                {
                    MessageBox.Show("Please make sure that you provide a single valued objective value for any possible variable configuration: the objective value is not a number.", "goat - Error");
                    return false;
                }
                
            } else {
                //get value from the user
                do
                {

                    // Without an output parameter the user types the objective for the point now
                    // shown in the document. Closing the dialog without ok stops the run as a user
                    // request.
                    enter_objective objValue = new enter_objective();
                    objValue.ShowDialog();
                    if (!objValue.ok) {
                        this.m_optForcedStopID = goat.nlopt_result.NLOPT_FORCED_STOP;
                        // user has requested to stop the optimization by closing the dialog
                        if (nlopt_force_stop(this.m_currentNLopt) != nlopt_result.NLOPT_SUCCESS)
                        {
                            Tracing.Assert(assertGuid, "Failed to force a stop on the optimization solver (user).");
                            return false;
                        }
                        return true;
                    }

                    try
                    {
                        // parse input
                        val = Convert.ToDouble(objValue.valueText);
                    }
                    catch
                    {
                        // cannot convert, ask again
                        val = double.NaN;
                    }
                    
                    
                } while (double.IsNaN(val));
            }

            
            // On this path val holds a number: either the converted output value or a parsed user
            // entry.
            return true;
        }
    }
}
