/* Stand-in for DiveplannerEngine, the native engine of Diveplanner. The real one, with its
   planner and its dive-computer drivers, is the product's own and cannot be had here; this
   plain engine lets the host run.
   - identify_ble_device {"name":"Vendor Product"} answers {"vendor":"Vendor","product":"Product"};
     a name without a space is no dive computer: {}.
   - Any other call answers its parameters, and posts them as a notification when the call's api
     is a subscribed message: so the page can play the dive-computer driver.
   - A key is its own translation.
   - A video correction copies the input to the output in steps on a thread of its own. */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*notification_callback)(const char *message, const char *payload);
typedef void (*progress_callback)(int id, double fraction);
typedef void (*done_callback)(int id, const char *error);

static notification_callback on_notification;
static progress_callback on_progress;
static done_callback on_done;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **subscribed;
static int subscribed_count;

struct correction
{
	int id;
	volatile int cancelled;
	char *input, *output;
	struct correction *next;
};
static struct correction *corrections;
static int last_id;

void dp_start(const char *data_directory, const char *language, notification_callback notification,
	progress_callback progress, done_callback done)
{
	on_notification = notification;
	on_progress = progress;
	on_done = done;
}

void dp_free(char *text)
{
	free(text);
}

void dp_subscribe(const char *message)
{
	pthread_mutex_lock(&lock);
	subscribed = realloc(subscribed, (subscribed_count + 1) * sizeof *subscribed);
	subscribed[subscribed_count++] = strdup(message);
	pthread_mutex_unlock(&lock);
}

static int is_subscribed(const char *message)
{
	int found = 0;
	pthread_mutex_lock(&lock);
	for (int index = 0; index < subscribed_count && !found; index++)
		found = strcmp(subscribed[index], message) == 0;
	pthread_mutex_unlock(&lock);
	return found;
}

/* The name's vendor is its first word and its product the rest; JSON escapes stay as they are. */
static char *identify(const char *parameters)
{
	const char *name = strstr(parameters, "\"name\":\"");
	const char *space = NULL, *end;
	if (name == NULL)
		return strdup("{}");
	name += strlen("\"name\":\"");
	for (end = name; *end && *end != '"'; end++)
	{
		if (*end == '\\' && end[1])
			end++;
		else if (*end == ' ' && space == NULL)
			space = end;
	}
	if (space == NULL)
		return strdup("{}");
	char *answer = malloc(strlen(parameters) + 32);
	sprintf(answer, "{\"vendor\":\"%.*s\",\"product\":\"%.*s\"}", (int)(space - name), name, (int)(end - space - 1), space + 1);
	return answer;
}

static char *call(const char *api, const char *parameters)
{
	if (strcmp(api, "identify_ble_device") == 0)
		return identify(parameters);
	if (on_notification && is_subscribed(api))
		on_notification(api, parameters);
	return strdup(parameters);
}

char *dp_library(const char *api, const char *parameters)
{
	return call(api, parameters);
}

char *dp_interface(const char *target, const char *api, const char *parameters)
{
	return call(api, parameters);
}

char *dp_localize(const char *key)
{
	return strdup(key);
}

static void *correct(void *argument)
{
	struct correction *job = argument;
	char error[4096] = "";
	FILE *input = fopen(job->input, "rb"), *output = NULL;
	if (input == NULL)
		snprintf(error, sizeof error, "Cannot read %s: %s", job->input, strerror(errno));
	else if ((output = fopen(job->output, "wb")) == NULL)
		snprintf(error, sizeof error, "Cannot write %s: %s", job->output, strerror(errno));
	else
	{
		fseek(input, 0, SEEK_END);
		long size = ftell(input), step = size / 10 + 1;
		fseek(input, 0, SEEK_SET);
		char *buffer = malloc(step);
		size_t count;
		/* A correction takes its time; the steps leave room to follow and to cancel it. */
		for (long done = 0; !job->cancelled && (count = fread(buffer, 1, step, input)) > 0; )
		{
			fwrite(buffer, 1, count, output);
			done += count;
			usleep(20000);
			on_progress(job->id, (double)done / size);
		}
		free(buffer);
		if (job->cancelled)
			snprintf(error, sizeof error, "Video correction %d was cancelled", job->id);
	}
	if (input)
		fclose(input);
	if (output)
		fclose(output);

	pthread_mutex_lock(&lock);
	struct correction **link = &corrections;
	while (*link != job)
		link = &(*link)->next;
	*link = job->next;
	pthread_mutex_unlock(&lock);
	on_done(job->id, error[0] ? error : NULL);
	free(job->input);
	free(job->output);
	free(job);
	return NULL;
}

int dp_correct_video(const char *input, const char *output, const char *settings, const char *watermark)
{
	struct correction *job = calloc(1, sizeof *job);
	job->input = strdup(input);
	job->output = strdup(output);
	pthread_mutex_lock(&lock);
	int id = job->id = ++last_id;
	job->next = corrections;
	corrections = job;
	pthread_mutex_unlock(&lock);
	pthread_t thread;
	pthread_create(&thread, NULL, correct, job);
	pthread_detach(thread);
	return id;
}

void dp_cancel_video_correction(int id)
{
	pthread_mutex_lock(&lock);
	for (struct correction *job = corrections; job; job = job->next)
		if (job->id == id)
			job->cancelled = 1;
	pthread_mutex_unlock(&lock);
}
