/* Native host of the stand-in Qianniu client: an executable named AliWorkbench, so that its process is the
   AliWorkbench that Process.GetProcessesByName finds (Mono names a process after its executable), running
   AliWorkbench.exe from the same folder in the Mono runtime with the arguments it was given. */
#include <limits.h>
#include <string.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char **argv) {
  char path[PATH_MAX + 20];
  ssize_t length = readlink("/proc/self/exe", path, PATH_MAX);
  if (length <= 0) return 2;
  path[length] = 0;
  strcpy(strrchr(path, '/') + 1, "AliWorkbench.exe");
  mono_config_parse(NULL);
  MonoDomain *domain = mono_jit_init(path);
  MonoAssembly *assembly = mono_domain_assembly_open(domain, path);
  if (!assembly) return 2;
  argv[0] = path;
  int code = mono_jit_exec(domain, assembly, argc, argv);
  mono_jit_cleanup(domain);
  return code;
}
