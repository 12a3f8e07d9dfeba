/*
 * Stand-in for JNIBridge.dll, the native bridge that POSService.cs calls to start
 * a JVM in the service's process and to destroy it at the stop. It hands that work
 * to the JDK's libjvm through the JNI invocation API.
 * Both return a Win32 BOOL: nonzero for success.
 */
#define _GNU_SOURCE
#include <jni.h>
#include <stdio.h>
#include <stdlib.h>

static JavaVM *jvm = NULL;

int InitializeJVM(const char *ClassPath, const char *LibraryPath)
{
	JNIEnv *env;
	JavaVMOption options[3];
	JavaVMInitArgs args;
	char *classPathOption, *libraryPathOption;
	jint result;

	if (asprintf(&classPathOption, "-Djava.class.path=%s", ClassPath ? ClassPath : "") < 0)
		return 0;
	if (asprintf(&libraryPathOption, "-Djava.library.path=%s", LibraryPath ? LibraryPath : "") < 0) {
		free(classPathOption);
		return 0;
	}
	options[0].optionString = classPathOption;
	options[1].optionString = libraryPathOption;
	/* Leaves SIGTERM to the host, so that a service stop reaches OnStop. */
	options[2].optionString = "-Xrs";
	args.version = JNI_VERSION_1_8;
	args.nOptions = 3;
	args.options = options;
	args.ignoreUnrecognized = JNI_FALSE;
	result = JNI_CreateJavaVM(&jvm, (void **)&env, &args);
	free(classPathOption);
	free(libraryPathOption);
	if (result != JNI_OK)
		jvm = NULL;
	return jvm != NULL;
}

int DestroyJavaVM(void)
{
	int destroyed;

	if (jvm == NULL)
		return 0;
	destroyed = (*jvm)->DestroyJavaVM(jvm) == JNI_OK;
	jvm = NULL;
	return destroyed;
}
