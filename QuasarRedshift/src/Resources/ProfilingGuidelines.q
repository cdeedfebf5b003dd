% Profiling guidelines: the kernel metrics panel (KernelMetrics.xml) calls these functions and
% shows what they print (Pango markup) below the metrics of their group.

function [] = occupancy_guideline()
    print "A low occupancy leaves the multiprocessors idle while they wait for memory. Use fewer registers or less shared memory per block, or choose another block size."
end

function [] = memory_guideline()
    print "A low load or store efficiency means that neighbouring threads do not access neighbouring memory. Let the fastest varying thread index address the fastest varying matrix dimension."
end
